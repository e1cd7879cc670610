using System;
using Lightless.Models;

namespace Lightless.Stalker.Form;

/// <summary>
/// What the pose knows, prop and bone transforms aside. The module holds the channel that calls it.
/// </summary>
internal readonly struct FormInput
{
    /// <param name="joints">The 15 measured joints in Unity world, from <see cref="FormPoseRules.Joints"/>.</param>
    /// <param name="look">The direction the form faces: where it looks, and which way round it decides its right hand is.</param>
    /// <param name="reaching">Decides whether the right hand is let free to hold the torch.</param>
    public FormInput(Vec3[] joints, Vec3 look, bool climbing, bool reaching, Twitch twitch, bool limp = false)
    {
        Joints = joints;
        Look = look;
        Climbing = climbing;
        Reaching = reaching;
        Twitch = twitch;
        Limp = limp;
    }

    public Vec3[] Joints { get; }
    public Vec3 Look { get; }
    public bool Climbing { get; }
    public bool Reaching { get; }
    public Twitch Twitch { get; }

    /// <summary>The shuffle after a long fall: head up, spine straight.</summary>
    public bool Limp { get; }
}

/// <summary>
/// Where one part of the form's rest mesh belongs, and how much it must be squashed or stretched
/// for the joints the player gave it. <see cref="Length"/> is measured along the part's own Z.
/// The torch prop is not among them: it comes from the model file whole.
/// </summary>
internal readonly struct BonePose
{
    public BonePose(Frame frame, float length, float width)
    {
        Frame = frame;
        Length = length;
        Width = width;
    }

    public Frame Frame { get; }
    public float Length { get; }
    public float Width { get; }
}

/// <summary>
/// Where the form's live skeleton must be, given where its ghost is right now.
/// Everything here is Unity-free; the channel does the joint reading and the bone placement.
/// </summary>
internal static class FormPoseRules
{
    /// <summary>
    /// Seventeen joints: the 15 the player rig measures, then the two Complete derives at indices
    /// 15 and 16.
    /// </summary>
    public const int JointCount = 17;
    public const int MeasuredJointCount = 15;
    public const int BoneCount = 17;

    /// <summary>
    /// Form posture: a stooped trunk and a drooping head.
    /// <see cref="StoopDegrees"/> bends the upper body about its lateral axis, and
    /// <see cref="NeckDroopDegrees"/> turns the head about the collar. The left shoulder drops and
    /// the right one rises along the trunk.
    /// Limp (fallen long, about to stand up) leaves all of this out: the trunk holds straight and
    /// the head comes up.
    /// </summary>
    public const float BodyScale = 1.00f;
    public const float UpperArmStretch = 1.04f;      // larger stretch keeps hand off body
    public const float ForearmStretch = 1.06f;       // larger stretch keeps wrist off chest
    public const float NeckStretch = 1.06f;          // larger stretch keeps head below shipped chin

    public const float StoopDegrees = 8f;
    public const float NeckDroopDegrees = 10f;
    public const float ShoulderAsymmetry = 0.055f;

    /// <summary>Width never breaks the silhouette: length stretch keeps each part's own proportions.</summary>
    public const float MinStretch = 0.5f;
    public const float MaxStretch = 2f;

    /// <summary>Pupil toward the viewer, as a share of the iris radius. 0 is straight ahead.</summary>
    public const float EyeTowardViewerVanilla = 0.35f;
    public const float EyeTowardViewerFormNear = 0.055f;

    public const float EyeNearDistance = 3f;
    public const float EyeFarDistance = 18f;

    /// <summary>
    /// Rest proportions, in the order of the measured joints; only these 15 are given, and Complete
    /// supplies the other two.
    /// </summary>
    private static readonly Vec3[] RestMeasured = new[]
    {
        new Vec3(0f, 3.28f, 0f), new Vec3(0f, 3.68f, 0f), new Vec3(0f, 4.45f, 0.020f), new Vec3(-0.36f, 3.97f, 0f),
        new Vec3(-0.43f, 2.86f, -0.04f), new Vec3(-0.46f, 1.76f, 0.04f), new Vec3(0.36f, 3.97f, 0f),
        new Vec3(0.43f, 2.86f, -0.04f), new Vec3(0.46f, 1.76f, 0.04f), new Vec3(-0.155f, 3.24f, 0f),
        new Vec3(-0.17f, 1.71f, 0.14f), new Vec3(-0.17f, 0.08f, 0f), new Vec3(0.155f, 3.24f, 0f),
        new Vec3(0.17f, 1.71f, 0.14f), new Vec3(0.17f, 0.08f, 0f),
    };
    private static readonly Vec3 Forward = new(0f, 0f, 1f);

    /// <summary>
    /// Built once, on first use. RestLegLength and RestLengths rebuild the rest joints on every
    /// call, so Solve reads them from here instead.
    /// </summary>
    private static readonly Lazy<(float legLength, float[] lengths)> Rest = new(() => (RestLegLength, RestLengths()));

    private static readonly FormJoint[] UpperBody =
    {
        FormJoint.Chest, FormJoint.Collar, FormJoint.HeadBase,
        FormJoint.ShoulderL, FormJoint.ElbowL, FormJoint.HandL,
        FormJoint.ShoulderR, FormJoint.ElbowR, FormJoint.HandR,
    };

    /// <summary>The form's rest: its own proportions, standing straight, the spawn pose.</summary>
    public static Vec3[] RestJoints() => Completed(RestMeasured);

    /// <summary>The rest meshes' legs together, so a knee bend never changes how tall the form is.</summary>
    public static float RestLegLength => LegLength(RestJoints());

    /// <summary>
    /// The rest preview's orientations, built the same way as the frames of a posed form.
    /// </summary>
    public static Frame[] RestFrames()
    {
        var joints = RestJoints();
        var frames = Frames(joints, Forward, Twitch.Zero, false);
        var poses = new Frame[JointCount];
        for (int i = 0; i < JointCount; i++) poses[i] = frames[i];
        return poses;
    }

    public static float[] RestLengths() => Lengths(RestJoints());

    /// <summary>The two points the player rig never measures, from the ones it does.</summary>
    public static void Complete(Vec3[] joints)
    {
        // Index 15 is halfway between joints 0 and 1, and index 16 is halfway between the
        // shoulders (3 and 6). The array must hold at least 17 entries.
        joints[15] = Lerp(joints[0], joints[1], 0.5f);
        joints[16] = Lerp(joints[3], joints[6], 0.5f);
    }

    /// <summary>
    /// The mean of the left and right thigh plus shin. At rest this is about 1.54 + 1.64 = 3.17.
    /// </summary>
    public static float LegLength(Vec3[] joints) =>
        0.5f * (Distance(joints, FormJoint.LegL, FormJoint.KneeL) + Distance(joints, FormJoint.KneeL, FormJoint.FootL)
                + Distance(joints, FormJoint.LegR, FormJoint.KneeR) + Distance(joints, FormJoint.KneeR, FormJoint.FootR));

    /// <summary>The point that stays where the player is standing.</summary>
    public static Vec3 Anchor(Vec3[] joints, bool climbing)
    {
        if (climbing)
        {
            // off a wall there is no foot to plant, and the hands move it about
            return (joints[5] + joints[8] + joints[11] + joints[14]) * 0.25f;
        }
        // Standing, the anchor sits under the hip at the lower foot's height, so scaling about it
        // keeps that foot on the ground.
        var hip = joints[0];
        float feet = MathF.Min(joints[11].Y, joints[14].Y);
        return new Vec3(hip.X, feet, hip.Z);
    }

    /// <summary>
    /// Works on a copy, so the caller's input.Joints is never written.
    /// </summary>
    public static Vec3[] Joints(in FormInput input) => Joints(in input, Completed(input.Joints));

    private static Vec3[] Joints(in FormInput input, Vec3[] raw)
    {
        var anchor = Anchor(raw, input.Climbing);
        var joints = new Vec3[JointCount];
        // Scales about the anchor; at a BodyScale of 1 this is a plain copy.
        for (int i = 0; i < JointCount; i++) joints[i] = anchor + (raw[i] - anchor) * BodyScale;

        // The arms are stretched before any bend, so the stoop and the twitches carry the
        // stretched arms with them.
        Stretch(joints, FormJoint.ShoulderL, FormJoint.ElbowL, FormJoint.HandL);
        Stretch(joints, FormJoint.ShoulderR, FormJoint.ElbowR, FormJoint.HandR);

        // neck stretch about skull base
        var neckBase = joints[16];
        joints[2] = neckBase + (joints[2] - neckBase) * NeckStretch;

        // Right comes from the raw joints, before the bends below, so the stoop cannot shift its
        // own axis.
        var right = BodyRight(input.Look, raw);
        var twitch = input.Twitch;
        // Stoop and droop belong only to the standing posture; climbing or limp keeps just the
        // twitch's spine pitch.
        if (!input.Climbing && !input.Limp)
        {
            var pelvis = joints[15];
            // The twitch's spine pitch adds to the 8 degree stoop in a single turn.
            Bend(joints, pelvis, right, StoopDegrees + twitch.SpinePitch, UpperBody);
            var neck = joints[16];
            Bend(joints, neck, right, NeckDroopDegrees, new[] { FormJoint.HeadBase });
        }
        else if (twitch.SpinePitch != 0)
        {
            Bend(joints, joints[15], right, twitch.SpinePitch, UpperBody);
        }
        if (twitch.SpineRoll != 0)
        {
            var torso = (joints[16] - joints[15]).Normalized();
            // toward the form's front; about its lateral axis it would already do the stoop's job
            var front = Vec3.Cross(right, torso).Normalized();
            Bend(joints, joints[15], front, twitch.SpineRoll, UpperBody);
        }

        // the shoulders shift along the posed trunk: the left one drops, the right one rises
        var rise = (joints[16] - joints[15]).Normalized();
        // Offsets in metres along the trunk: left down 0.022, right up 0.033, plus any twitch
        // lift. Climbing or limp leaves only the twitch lift.
        float liftL = !input.Climbing && !input.Limp ? -0.022f : 0f;
        float liftR = !input.Climbing && !input.Limp ? 0.033f : 0f;
        // Shoulder, elbow and hand move by the same offset, so the arm's lengths are unchanged.
        Lift(joints, new[] { FormJoint.ShoulderL, FormJoint.ElbowL, FormJoint.HandL },
             rise * (liftL + twitch.ShoulderLiftL));
        Lift(joints, new[] { FormJoint.ShoulderR, FormJoint.ElbowR, FormJoint.HandR },
             rise * (liftR + twitch.ShoulderLiftR));

        // This comes last on purpose. The hands, and the feet when climbing, go back to their
        // measured points after every stretch, bend and lift, so they stay where the player holds.
        if (input.Climbing)
        {
            foreach (var limbEnd in new[] { FormJoint.HandL, FormJoint.HandR, FormJoint.FootL, FormJoint.FootR })
                joints[(int)limbEnd] = raw[(int)limbEnd];
        }
        else if (input.Reaching)
        {
            joints[(int)FormJoint.HandR] = raw[(int)FormJoint.HandR];
        }
        return joints;
    }

    public static BonePose[] Solve(in FormInput input)
    {
        var raw = Completed(input.Joints);
        var posed = Joints(in input, raw);
        var (restLeg, restLengths) = Rest.Value;
        // Width follows the measured legs, not the posed ones. For example, legs of 2.38 against
        // the rest 3.17 give 0.75, clamped to 0.5..2. Legs of almost no length fall back to
        // BodyScale.
        var legLength = LegLength(raw);
        float width = legLength > 0.001f
            ? Math.Clamp(BodyScale * legLength / restLeg, MinStretch, MaxStretch)
            : BodyScale;
        var frames = Frames(posed, input.Look, input.Twitch, input.Limp);
        // Lengths come from the posed joints, so the arm stretches show through. Standing and not
        // reaching at the rest pose, an upper arm comes out at 1.04 and a forearm at 1.06.
        var lengths = Lengths(posed);
        var poses = new BonePose[BoneCount];
        for (int i = 0; i < BoneCount; i++)
        {
            // Bones with no rest length, the zero entries of Lengths, scale by width alone.
            float length = restLengths[i] > 0.0001f
                ? Math.Clamp(lengths[i] / restLengths[i], MinStretch, MaxStretch)
                : width;
            poses[i] = new BonePose(frames[i], length, width);
        }
        return poses;
    }

    /// <summary>Torch-model space on the form's own skull: the drift is expressed on the skull, so it stays there.</summary>
    public static Vec3 OnSkull(BonePose[] poses, Vec3 local)
    {
        // Scaled by the skull's width, so the point grows and shrinks with the form.
        var skull = poses[(int)FormBone.Skull];
        return skull.Frame.ToWorld(local * skull.Width);
    }

    /// <summary>How far to lean the pupil toward whoever is looking at it, as a fraction of the iris radius. 0 is straight ahead.</summary>
    public static float EyeTowardViewer(bool onForm, float distance)
    {
        if (!onForm) return EyeTowardViewerVanilla;
        // Blends from 0.055 at distance 3 or nearer to 0.35 at 18 or farther; at 10.5 it gives
        // 0.2025.
        var near = Math.Clamp((distance - EyeNearDistance) / (EyeFarDistance - EyeNearDistance), 0f, 1f);
        return EyeTowardViewerFormNear + (EyeTowardViewerVanilla - EyeTowardViewerFormNear) * near;
    }

    private static Vec3[] Completed(Vec3[] measured)
    {
        var joints = new Vec3[JointCount];
        // Only the first 15 entries are read, so the input must hold at least that many; it is
        // left untouched.
        Array.Copy(measured, joints, MeasuredJointCount);
        Complete(joints);
        return joints;
    }

    private static Frame[] Frames(Vec3[] joints, Vec3 look, Twitch twitch, bool limp)
    {
        var right = BodyRight(look, joints);
        // Horizontal and square to right, so the trunk frames ignore look pitch.
        var front = Vec3.Cross(right, Vec3.Up).Normalized();

        var frames = new Frame[BoneCount];
        frames[(int)FormBone.Pelvis] = Trunk(joints, FormJoint.Hip, FormJoint.Mid, front);
        frames[(int)FormBone.Spine] = Trunk(joints, FormJoint.Mid, FormJoint.Chest, front);
        frames[(int)FormBone.Chest] = Trunk(joints, FormJoint.Chest, FormJoint.Collar, front);
        frames[(int)FormBone.Neck] = Trunk(joints, FormJoint.Collar, FormJoint.HeadBase, front);

        // the head points where the player looks. The player's head-to-chest line is not free: the
        // creature keeps its geometry, so that line cannot carry look pitch and tilt down the chain.
        var neckLine = joints[2] - joints[16];
        // A zero-length look falls back to the body's front rather than normalising nothing.
        var aim = look.Length > 0.0001f ? look.Normalized() : front;
        // The skull's up is mostly world up, with a 0.12 share of the neck line; limp uses the
        // neck line alone.
        var skullUp = limp ? neckLine : Vec3.Up * 0.88f + neckLine.Normalized() * 0.12f;
        var skull = Frame.Look(joints[2], aim, skullUp);

        // twitches last a third of a second, so they ride the head rather than the player's gaze
        frames[(int)FormBone.Skull] = Twisted(skull, twitch);

        Limb(frames, joints, right, FormBone.UpperArmL, FormJoint.ShoulderL, FormJoint.ElbowL);
        Limb(frames, joints, right, FormBone.ForearmL, FormJoint.ElbowL, FormJoint.HandL);
        // A hand carries on along the forearm's line, placed at the hand.
        TerminalLimb(frames, joints, right, FormBone.HandL, FormJoint.HandL, FormJoint.ElbowL);
        Limb(frames, joints, right, FormBone.UpperArmR, FormJoint.ShoulderR, FormJoint.ElbowR);
        Limb(frames, joints, right, FormBone.ForearmR, FormJoint.ElbowR, FormJoint.HandR);
        TerminalLimb(frames, joints, right, FormBone.HandR, FormJoint.HandR, FormJoint.ElbowR);
        Limb(frames, joints, right, FormBone.ThighL, FormJoint.LegL, FormJoint.KneeL);
        Limb(frames, joints, right, FormBone.ShinL, FormJoint.KneeL, FormJoint.FootL);
        Limb(frames, joints, right, FormBone.ThighR, FormJoint.LegR, FormJoint.KneeR);
        Limb(frames, joints, right, FormBone.ShinR, FormJoint.KneeR, FormJoint.FootR);

        // feet point the way the form faces, turned only by the shin
        frames[(int)FormBone.FootL] = Frame.Aim(joints[(int)FormJoint.FootL], front,
            joints[(int)FormJoint.FootL] - joints[(int)FormJoint.KneeL]);
        frames[(int)FormBone.FootR] = Frame.Aim(joints[(int)FormJoint.FootR], front,
            joints[(int)FormJoint.FootR] - joints[(int)FormJoint.KneeR]);
        return frames;
    }

    /// <summary>
    /// A trunk segment aims from one joint to the next, with the form's front as its reference.
    /// </summary>
    private static Frame Trunk(Vec3[] joints, FormJoint from, FormJoint to, Vec3 forward) =>
        Frame.Aim(joints[(int)from], joints[(int)to] - joints[(int)from], forward);

    private static void Limb(Frame[] frames, Vec3[] joints, Vec3 right, FormBone bone, FormJoint from, FormJoint to) =>
        AimLimb(frames, bone, joints[(int)from], joints[(int)to] - joints[(int)from], right);

    private static void TerminalLimb(Frame[] frames, Vec3[] joints, Vec3 right, FormBone bone, FormJoint at,
        FormJoint previous) => AimLimb(frames, bone, joints[(int)at], joints[(int)at] - joints[(int)previous], right);

    private static void AimLimb(Frame[] frames, FormBone bone, Vec3 origin, Vec3 aim, Vec3 right)
    {
        // the reference lies across both the limb and the body's right, so the limb does not
        // spin on its own axis
        frames[(int)bone] = Frame.Aim(origin, aim, Vec3.Cross(aim.Normalized(), right));
    }

    /// <summary>Each turn about a COPY, so none of them steers the next.</summary>
    private static Frame Twisted(Frame skull, Twitch twitch)
    {
        // With no head terms the frame comes back unchanged. Spine and shoulder terms are applied
        // in Joints, not here.
        if (twitch.HeadYaw == 0 && twitch.HeadPitch == 0 && twitch.HeadRoll == 0) return skull;
        var ahead = Frame.Turn(skull.Z, skull.Y, twitch.HeadYaw);                  // the head shakes
        var above = skull.Y;
        var sideways = Vec3.Cross(above, ahead).Normalized();
        ahead = Frame.Turn(ahead, sideways, twitch.HeadPitch);                     // the chin drops
        above = Frame.Turn(Frame.Turn(above, sideways, twitch.HeadPitch), ahead, twitch.HeadRoll);
        return Frame.Look(skull.Origin, ahead, above);                             // the twitch tips
    }

    /// <summary>
    /// The form's right, taken from the way the form faces. When it looks straight up or down,
    /// the line between its shoulders is the fallback.
    /// </summary>
    private static Vec3 BodyRight(Vec3 look, Vec3[] joints)
    {
        // The look flattened onto the ground plane. Under 0.001 long it points straight up or
        // down, and the shoulder line takes over.
        var flat = new Vec3(look.X, 0, look.Z);
        if (flat.Length > 0.001f) return Vec3.Cross(Vec3.Up, flat.Normalized()).Normalized();
        var across = joints[(int)FormJoint.ShoulderR] - joints[(int)FormJoint.ShoulderL];
        var flatAcross = new Vec3(across.X, 0, across.Z);
        // The last resort when the shoulders are stacked too: world X.
        return flatAcross.Length > 0.0001f ? flatAcross.Normalized() : new Vec3(1, 0, 0);
    }

    private static void Stretch(Vec3[] joints, FormJoint shoulder, FormJoint elbow, FormJoint hand)
    {
        var shoulderPoint = joints[(int)shoulder];
        var elbowPoint = joints[(int)elbow];
        var handPoint = joints[(int)hand];
        // The forearm keeps its measured direction from the new elbow. elbowPoint is the old
        // elbow, read before the array is written.
        var lengthenedElbow = shoulderPoint + (elbowPoint - shoulderPoint) * UpperArmStretch;
        joints[(int)elbow] = lengthenedElbow;
        joints[(int)hand] = lengthenedElbow + (handPoint - elbowPoint) * ForearmStretch;
    }

    private static void Bend(Vec3[] joints, Vec3 pivot, Vec3 axis, float degrees, FormJoint[] which)
    {
        // A zero angle skips the turn altogether, which is the usual case for twitch terms.
        if (degrees == 0f) return;
        foreach (var i in which) joints[(int)i] = pivot + Frame.Turn(joints[(int)i] - pivot, axis, degrees);
    }

    private static void Lift(Vec3[] joints, FormJoint[] which, Vec3 offset)
    {
        foreach (var i in which) joints[(int)i] = joints[(int)i] + offset;
    }

    /// <summary>
    /// The entry order must match FormBone, since Solve pairs lengths[i] with frames[i]. The zero
    /// entries are the bones Solve scales by width.
    /// </summary>
    private static float[] Lengths(Vec3[] joints) =>
    [
        Distance(joints, FormJoint.Hip, FormJoint.Mid),
        Distance(joints, FormJoint.Mid, FormJoint.Chest),
        Distance(joints, FormJoint.Chest, FormJoint.Collar),
        Distance(joints, FormJoint.Collar, FormJoint.HeadBase),
        0f,
        Distance(joints, FormJoint.ShoulderL, FormJoint.ElbowL),
        Distance(joints, FormJoint.ElbowL, FormJoint.HandL),
        0f,
        Distance(joints, FormJoint.ShoulderR, FormJoint.ElbowR),
        Distance(joints, FormJoint.ElbowR, FormJoint.HandR),
        0f,
        Distance(joints, FormJoint.LegL, FormJoint.KneeL),
        Distance(joints, FormJoint.KneeL, FormJoint.FootL),
        0f,
        Distance(joints, FormJoint.LegR, FormJoint.KneeR),
        Distance(joints, FormJoint.KneeR, FormJoint.FootR),
        0f,
    ];

    private static float Distance(Vec3[] joints, FormJoint a, FormJoint b) => (joints[(int)a] - joints[(int)b]).Length;

    private static Vec3 Lerp(Vec3 a, Vec3 b, float t) => a + (b - a) * t;
}
