using System;
using System.Numerics;

namespace Lightless.Geometry;

/// <param name="MaxTilt">How far the approach leans off square to the surface, in degrees.</param>
internal readonly record struct WallQuery(
    Vector3 Origin,
    Vector3 Normal,
    float MinDistance,
    float MaxDistance,
    int Attempts,
    float StandOff = WallSampler.DefaultStandOff,
    float Reach = WallSampler.DefaultReach,
    float MaxTilt = WallSampler.DefaultMaxTilt)
{
}

/// <summary>A position on wall geometry, with the surface's normal there.</summary>
internal readonly record struct WallSpot(Vector3 Point, Vector3 Normal)
{
    /// <summary>Half a body off the surface, so the model sits against it rather than in it.</summary>
    public const float BodyOffset = 0.5f;

    /// <summary>Where the model sits against the surface.</summary>
    public Vector3 Body => Point + Normal * BodyOffset;
}

/// <summary>
/// Sampling and scoring of wall surfaces, free of any particular scene so that the
/// whole thing runs from a test process with nothing to cast against.
/// </summary>
internal static class WallSampler
{
    /// <summary>How far the approaching camera is set back along the surface's normal.</summary>
    public const float DefaultStandOff = 3f;

    /// <summary>How far past the standing point the aim is set.</summary>
    public const float DefaultReach = 7f;

    /// <summary>Where an exact distance cannot be honoured, how far off it still counts.</summary>
    public const float MinDistanceShare = 0.75f;
    /// <summary>
    /// With MinDistance 10 and MaxDistance 20, distances from 7.5 to 25 are accepted.
    /// </summary>
    public const float MaxDistanceShare = 1.25f;

    /// <summary>
    /// The range of surface angles, from straight up, that count as something to hang off.
    /// </summary>
    public const float MinGrabAngle = 50f;
    public const float MaxGrabAngle = 170f;

    /// <summary>How far off square to the surface the approach may lean, in degrees.</summary>
    public const float DefaultMaxTilt = 20f;

    /// <summary>Whether a surface gives a leaping monster something to land on and hang off.</summary>
    public static bool Grabbable(Vector3 normal)
    {
        var length = normal.Length();
        // A zero normal has no angle to measure, so it never counts as grabbable.
        if (length <= 1e-5f)
        {
            return false;
        }

        // The clamp keeps rounding just past ±1 from turning Acos into NaN. A floor is 0 degrees
        // and a flat ceiling 180, and both fall outside the range.
        var angle = MathF.Acos(Math.Clamp(normal.Y / length, -1f, 1f)) * (180f / MathF.PI);
        return angle >= MinGrabAngle && angle <= MaxGrabAngle;
    }

    /// <summary>Whether a measured distance is close enough to the one requested.</summary>
    public static bool InRange(in WallQuery query, float distance) =>
        distance >= query.MinDistance * MinDistanceShare
        && distance <= query.MaxDistance * MaxDistanceShare;

    /// <summary>
    /// Points "up the wall" along its line of steepest descent, so the camera stays
    /// square to a slope instead of rolling sideways with it.
    /// </summary>
    public static Vector3 WallUp(Vector3 normal)
    {
        normal = Normalized(normal);
        // This removes the normal's share of world up. A wall facing +X gives (0,1,0), and a floor
        // or ceiling leaves nothing, giving zero.
        return Normalized(Vector3.UnitY - normal * Vector3.Dot(Vector3.UnitY, normal));
    }

    /// <summary>
    /// Two axes lying in the surface, falling back to world forward for the first when
    /// the wall faces straight up.
    /// </summary>
    public static (Vector3 U, Vector3 V) Basis(Vector3 normal)
    {
        normal = Normalized(normal);
        var up = WallUp(normal);
        // Zero here means the surface faces straight up or down, with no steepest line to follow.
        if (up == Vector3.Zero)
        {
            up = Normalized(Vector3.UnitZ - normal * Vector3.Dot(Vector3.UnitZ, normal));
        }

        // Both axes are unit length and square to the normal, so a spread built from them stays in
        // the surface.
        return (up, Normalized(Vector3.Cross(up, -normal)));
    }

    /// <summary>
    /// Picks somewhere to stand and what to aim at: spread across the surface by a
    /// distance and an angle around the origin, set back along the normal, and
    /// tilted off square for variety.
    /// </summary>
    /// <returns>The standing point and the point to aim at.</returns>
    public static (Vector3 At, Vector3 AimAt) CastAround(in WallQuery query, Func<float> random01)
    {
        var normal = Normalized(query.Normal);
        var (u, v) = Basis(normal);
        var around = random01() * 2f * MathF.PI;
        // The larger bound keeps the span at MinDistance when MaxDistance is smaller.
        var span = Lerp(query.MinDistance, Math.Max(query.MinDistance, query.MaxDistance), random01());
        var spread = (v * MathF.Cos(around) + u * MathF.Sin(around)) * span;
        var target = query.Origin + spread;

        var standOff = target + normal * query.StandOff;

        // The aim still points back into the surface. Tilt is measured from the
        // surface's own frame, so it stays "off square" whichever way the wall leans.
        var tiltU = Radians((random01() * 2f - 1f) * query.MaxTilt);
        var tiltV = Radians((random01() * 2f - 1f) * query.MaxTilt);
        // With both tilts at zero this is exactly -normal. Each tilt runs from -MaxTilt to MaxTilt
        // degrees.
        var direction = -normal * MathF.Cos(tiltU) * MathF.Cos(tiltV) + v * MathF.Sin(tiltU) + u * MathF.Sin(tiltV);

        return (standOff, standOff + Normalized(direction) * query.Reach);
    }

    /// <summary>
    /// A view direction turned off the heading to either side within a bearing window,
    /// with its pitch varied around the heading's own and kept short of straight up or down.
    /// </summary>
    public static Vector3 ViewDirection(
        Vector3 forward,
        float minBearing,
        float maxBearing,
        float maxPitch,
        Func<float> random01)
    {
        var sign = random01() < 0.5f ? -1f : 1f;
        var sideways = Lerp(minBearing, maxBearing, random01()) * sign;
        var bearing = SpotSampler.Rotate(SpotSampler.Flat(forward), sideways);

        var length = forward.Length();
        var level = length > 1e-5f ? MathF.Asin(Math.Clamp(forward.Y / length, -1f, 1f)) : 0f;
        // The ±85 degree clamp keeps the view off vertical. A heading already at 80 degrees with
        // 30 added ends at 85.
        var pitch = Math.Clamp(level + Radians((random01() * 2f - 1f) * maxPitch), Radians(-85f), Radians(85f));

        // The bearing is unit length and horizontal, so the result is unit length too.
        return bearing * MathF.Cos(pitch) + Vector3.UnitY * MathF.Sin(pitch);
    }

    private static float Lerp(float from, float to, float t) => from + (to - from) * t;

    private static float Radians(float degrees) => degrees * (MathF.PI / 180f);

    private static Vector3 Normalized(Vector3 v)
    {
        var length = v.Length();
        return length > 1e-5f ? v / length : Vector3.Zero;
    }
}
