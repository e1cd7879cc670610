using Motion = Lightless.Stalker.Mind.Motion;
using Lightless.Stalker.Mind;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;

namespace Lightless.Stalker;

// Game contact for one frame. The decisions it does NOT make: where to be
// (StalkerHunt), what to want (StalkerBrain), how the body becomes input
// (StalkerDirector). It writes the body's CHARACTER-LEVEL input: look,
// movement, climbing and the movement and climb speed modifiers.
internal static class StalkerMotor
{
    // The movement modifier while backing away.
    private const float BackstepBoost = 1.8f;

    // The climb speed matched when there is no other local player to match.
    private const float ScoutClimbSpeed = 4f;

    /// <summary>
    /// The walk and climb modifiers are written on every call, so nothing from an earlier motion
    /// lingers.
    /// </summary>
    public static void Apply(Character body, in Motion motion)
    {
        var input = body.input;
        var walkMod = 1f;
        // The climb matches the local player's climb speed (ScoutShare).
        var climbMod = ClimbRules.SpeedMod(motion.ClimbSpeed, motion.Pace, false, ScoutShare(body));

        switch (motion.Kind)
        {
            case MotionKind.Toward:
                climbMod = MoveToward(body, in motion);
                break;
            case MotionKind.Look:
                LookAt(body, motion.LookAt.ToUnity());
                break;
            case MotionKind.Backstep:
                // Facing the look point, backwards is the negated forward input.
                LookAt(body, motion.LookAt.ToUnity());
                input.movementInput = new Vector2(0f, -motion.Speed);
                // The boost is multiplied by Pace below. At Pace 0.5 a backstep moves at 0.9.
                walkMod = BackstepBoost;
                break;
            case MotionKind.Stagger:
                // A shuffle: the mind's stagger input as it is, and crouch
                // when it asks for it.
                LookAt(body, motion.LookAt.ToUnity());
                input.movementInput = new Vector2(motion.StaggerInput.X, motion.StaggerInput.Y);
                input.crouchIsPressed = motion.Crouch;
                break;
            case MotionKind.ClimbAway:
                // On a wall, climb toward the goal instead of walking.
                LookAt(body, motion.LookAt.ToUnity());
                // ClimbAway off a wall only looks; it sets no movement input.
                if (body.data.isClimbing) climbMod = Climb(body, motion.Goal.ToUnity(), in motion);
                break;
        }

        // Like sprint, Reach only ever sets the flag and never clears it.
        if (motion.Reach) input.useSecondaryIsPressed = true;
        // Hold, never switch off: the driver sets gait fresh every frame.
        input.sprintIsPressed |= (motion.Gait & Gait.Sprint) != 0;

        // Over everything above, added on top of the look already set.
        if (motion.JitterYaw != 0f || motion.JitterPitch != 0f)
            body.data.lookValues += new Vector2(motion.JitterYaw, motion.JitterPitch);

        body.refs.movement.movementModifier = walkMod * motion.Pace;
        body.refs.climbing.climbSpeedMod = climbMod;

        // Dismount comes last, after any climb input has already been written this frame.
        if ((motion.Gait & Gait.Dismount) != 0 && body.data.isClimbing)
            body.refs.climbing.StopClimbing();
    }

    private static float MoveToward(Character body, in Motion motion)
    {
        var goal = motion.Goal.ToUnity();

        // Already on a wall and asked to follow it: climb toward the goal.
        if (body.data.isClimbing && (motion.Gait & Gait.FollowWall) != 0)
        {
            LookAt(body, goal);
            return Climb(body, goal, in motion);
        }

        WalkTowards(body, goal, motion.Speed, (motion.Gait & Gait.StartClimb) != 0,
            (motion.Gait & Gait.Jump) != 0);
        return ClimbRules.SpeedMod(motion.ClimbSpeed, motion.Pace, false, ScoutShare(body));
    }

    // Face the goal, hold forward, maybe catch a climb, and jump where there
    // is no ground below.
    private static void WalkTowards(Character body, UnityEngine.Vector3 goal, float speed,
        bool tryClimb, bool tryJump)
    {
        LookAt(body, goal);

        // Arrived means stopped.
        if (ClimbRules.WalkStops(body.Center.ToNumerics(), goal.ToNumerics())) speed = 0f;

        body.input.movementInput = new Vector2(0f, speed);

        if (tryClimb) body.refs.climbing.TryClimb(1.25f);

        if (tryJump)
        {
            // The check runs 3 m straight down from the center against terrain only. Missing it
            // means no ground within 3 m.
            var ground = HelperFunctions.LineCheck(body.Center, body.Center + UnityEngine.Vector3.down * 3f,
                HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
            if (ground.transform == null)
                body.input.jumpWasPressed = true; // edge, next update
        }
    }

    // Footing on a wall: input toward the goal. Returns the climb-speed
    // multiplier, which knows whether the climb is going down.
    private static float Climb(Character body, UnityEngine.Vector3 goal, in Motion motion)
    {
        var rightHand = body.GetBodypart(BodypartType.Hand_R).transform;
        var (x, y) = ClimbRules.Input(body.Center.ToNumerics(), goal.ToNumerics(),
            body.data.climbNormal.ToNumerics(), rightHand.right.ToNumerics());

        body.input.movementInput = new Vector2(x, y);
        // A negative vertical input means the climb is going down.
        return ClimbRules.SpeedMod(motion.ClimbSpeed, motion.Pace, y < 0f, ScoutShare(body));
    }

    // The local player's climb speed over the stalker's own, or
    // ScoutClimbSpeed over it when there is no other local player. 1 when
    // the stalker's own speed is not positive.
    private static float ScoutShare(Character body)
    {
        var ours = body.refs.climbing.climbSpeed;
        var local = Character.localCharacter;
        var theirs = local != null && local != body ? local.refs.climbing.climbSpeed : ScoutClimbSpeed;
        // For example, a local player climbing at 4 over a stalker at 2 gives a share of 2. When
        // the local character is the body itself, ScoutClimbSpeed stands in.
        return ours > 0f ? theirs / ours : 1f;
    }

    // DirectionToLook turns a world direction from the head into look values.
    private static void LookAt(Character body, UnityEngine.Vector3 point)
    {
        // The cast keeps the x and y of the look direction.
        body.data.lookValues = (Vector2)HelperFunctions.DirectionToLook(point - body.Head);
    }
}
