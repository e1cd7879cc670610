using System;
using System.Numerics;

namespace Lightless.Geometry;

/// <summary>A search for a spot near an origin, within a window of distance and bearing off a heading.</summary>
/// <param name="Side">0 chooses either side; 1 and -1 keep to one side of the heading.</param>
/// <param name="ProbeHeight">How far above the origin the searches start.</param>
/// <param name="ProbeDepth">How far past the stage's floor the ground readings run.</param>
internal readonly record struct SpotQuery(
    Vector3 Origin,
    Vector3 Forward,
    float MinDistance,
    float MaxDistance,
    float MinBearing,
    float MaxBearing,
    float MaxRise,
    int Attempts,
    int Side = 0,
    float ProbeHeight = SpotSampler.DefaultProbeHeight,
    float ProbeDepth = SpotSampler.DefaultProbeDepth)
{
}

/// <summary>
/// The geometry of the placement search, separated from any particular engine, so
/// that it can run from a test process with no game in it.
/// </summary>
internal static class SpotSampler
{
    /// <summary>How far above the stage the searches begin, well clear of its roof.</summary>
    public const float DefaultProbeHeight = 15f;

    /// <summary>How far below the stage the ground readings still look.</summary>
    public const float DefaultProbeDepth = 40f;

    /// <summary>
    /// The point a ray should start from, somewhere around the stage rather than on
    /// top of it.
    /// </summary>
    public static Vector3 ProbeFrom(in SpotQuery query, Func<float> random01)
    {
        // A side assigned up front is kept; otherwise either side is chosen at random.
        var sign = query.Side != 0 ? Math.Sign(query.Side) : random01() < 0.5f ? -1f : 1f;
        // The bearing window is a magnitude, and the side sign is applied after it. So 30 to 60
        // with t 0.5 on the left side gives -45 degrees.
        var sideways = Lerp(query.MinBearing, query.MaxBearing, random01()) * sign;
        var bearing = Rotate(Flat(query.Forward), sideways);
        // Taking the larger bound pins the distance at MinDistance when MaxDistance is smaller.
        // For example, 10 and 6 always give 10.
        var distance = Lerp(query.MinDistance, Math.Max(query.MinDistance, query.MaxDistance), random01());
        return query.Origin + bearing * distance + Vector3.UnitY * query.ProbeHeight;
    }

    /// <summary>
    /// The heading with its height removed and normalised, or world forward when
    /// nothing horizontal is left of it.
    /// </summary>
    public static Vector3 Flat(Vector3 direction)
    {
        direction.Y = 0f;
        // Below 0.01 of horizontal length, as for a heading straight up or down, there is no
        // usable bearing.
        return direction.LengthSquared() > 1e-4f ? Vector3.Normalize(direction) : Vector3.UnitZ;
    }

    /// <summary>Turns a horizontal heading about the vertical axis, by degrees.</summary>
    public static Vector3 Rotate(Vector3 flat, float degrees)
    {
        var radians = degrees * 0.017453292f;
        var sin = MathF.Sin(radians);
        var cos = MathF.Cos(radians);
        // Positive degrees turn +Z toward +X, so (0,0,1) turned by 90 gives (1,0,0).
        return new Vector3(flat.X * cos + flat.Z * sin, 0f, -flat.X * sin + flat.Z * cos);
    }

    private static float Lerp(float from, float to, float t) => from + (to - from) * t;
}
