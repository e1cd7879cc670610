/*
 * Pure climbing geometry on System.Numerics vectors, with no state. Input turns the offset to a
 * goal into clamped horizontal and vertical climb input in the wall's own frame. SpeedMod scales
 * the climb speed, and WalkStops and LetsGo test distance and drop thresholds. PickAway scores
 * five probe directions for getting away from a threat.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Lightless.Geometry;

namespace Lightless.Stalker;

internal static class ClimbRules
{
    public const float SteerPerMetre = 0.25f;
    public const float UpAbove = 0.5f;
    public const float DownBelow = 1.5f;
    public const float WalkStopDistance = 5f;
    public const float WalkStopFlat = 2.5f;
    public const float WalkStopRise = 2.5f;
    public const float LetGoDrop = 4f;
    public const float AwayProbe = 2f;

    public static Vector3 WallUp(Vector3 normal) => WallSampler.WallUp(normal);

    public static Vector3 WallRight(Vector3 normal) => Normalized(Vector3.Cross(WallUp(normal), -normal));

    public static (float horizontal, float vertical) Input(Vector3 from, Vector3 goal, Vector3 normal) =>
        Input(from, goal, normal, WallRight(normal));

    /// <summary>
    /// Example: a goal 2 m along right and 0.3 m up gives horizontal 0.5. Because 0.3 is neither
    /// above 0.5 nor below -1.5, it falls through to the normal test, which gives vertical 0 when
    /// the goal lies in the wall plane.
    /// </summary>
    public static (float horizontal, float vertical) Input(Vector3 from, Vector3 goal, Vector3 normal, Vector3 right)
    {
        var to = goal - from;
        var horizontal = Math.Clamp(Vector3.Dot(to, right) * SteerPerMetre, -1f, 1f);
        float vertical;
        if (to.Y > UpAbove)
        {
            vertical = 1f;
        }
        else if (to.Y < -DownBelow)
        {
            vertical = -1f;
        }
        else
        {
            // Inside the dead band the body climbs up only when the goal lies more along the wall
            // normal than across it.
            var along = Vector3.Dot(to, normal);
            var across = (to - normal * along).Length();
            vertical = along > across ? 1f : 0f;
        }

        return (horizontal, vertical);
    }

    /// <summary>
    /// Descending ignores climbSpeed, and each factor is floored at zero, so any negative input
    /// gives 0.
    /// </summary>
    public static float SpeedMod(float climbSpeed, float pace, bool descending, float scoutShare = 1f) =>
        (descending ? 1f : Math.Max(0f, climbSpeed)) * Math.Max(0f, pace) * Math.Max(0f, scoutShare);

    public static bool WalkStops(Vector3 from, Vector3 goal)
    {
        var to = goal - from;
        var flat = MathF.Sqrt(to.X * to.X + to.Z * to.Z);
        return to.Length() < WalkStopDistance && flat < WalkStopFlat && Math.Abs(to.Y) < WalkStopRise;
    }

    /// <summary>
    /// A NaN drop never lets go; the target must also be lower than the body, and the line must be
    /// clear.
    /// </summary>
    public static bool LetsGo(float bodyHeight, float targetHeight, bool clearLine, float dropBelow) =>
        targetHeight < bodyHeight && clearLine && !float.IsNaN(dropBelow) && dropBelow <= LetGoDrop;

    public static IReadOnlyList<Vector3> AwayDirections(Vector3 normal)
    {
        var up = WallUp(normal);
        var right = WallRight(normal);
        return
        [
            Normalized(-up),
            Normalized(-up - right),
            Normalized(-up + right),
            -right,
            right
        ];
    }

    /// <summary>
    /// Any dark probe beats a lit one, and among equals the probe farthest from the threat wins.
    /// Zero directions are skipped, and Vector3.Zero is returned if every direction is zero.
    /// </summary>
    public static Vector3 PickAway(Vector3 from, Vector3 normal, Vector3 threat, Func<Vector3, bool> dark)
    {
        var best = Vector3.Zero;
        var bestDark = false;
        var bestGain = float.MinValue;
        foreach (var direction in AwayDirections(normal))
        {
            if (direction == Vector3.Zero)
                continue;
            var probe = from + direction * AwayProbe;
            var isDark = dark(probe);
            var gain = Vector3.Distance(probe, threat);
            if (isDark && !bestDark || isDark == bestDark && gain > bestGain)
            {
                best = direction;
                bestDark = isDark;
                bestGain = gain;
            }
        }

        return best;
    }

    private static Vector3 Normalized(Vector3 v)
    {
        var length = v.Length();
        return length > 1e-5f ? v / length : Vector3.Zero;
    }
}
