using System;
using System.Collections.Generic;

namespace Lightless.Models;

/// <summary>An axis-aligned box, grown point by point.</summary>
internal readonly struct Bounds3
{
    private Bounds3(Vec3 min, Vec3 max)
    {
        Min = min;
        Max = max;
    }

    public Vec3 Min { get; }
    public Vec3 Max { get; }
    public Vec3 Centre => (Min + Max) * 0.5f;
    public Vec3 Size => Max - Min;

    /// <summary>The largest of the three sides.</summary>
    public float LongestSide => MathF.Max(Size.X, MathF.Max(Size.Y, Size.Z));

    /// <summary>A box of zero size at the point.</summary>
    public static Bounds3 Around(Vec3 point) => new(point, point);

    /// <summary>The box round every point; a box at the origin when there are none.</summary>
    public static Bounds3 Of(IReadOnlyList<Vec3> points)
    {
        if (points.Count == 0)
        {
            return Around(Vec3.Zero);
        }
        Bounds3 bounds = Around(points[0]);
        for (int i = 1; i < points.Count; i++)
        {
            bounds = bounds.Encapsulate(points[i]);
        }
        return bounds;
    }

    /// <summary>This box grown to take in the point, as a new value.</summary>
    public Bounds3 Encapsulate(Vec3 point) => new(
        new Vec3(MathF.Min(Min.X, point.X), MathF.Min(Min.Y, point.Y), MathF.Min(Min.Z, point.Z)),
        new Vec3(MathF.Max(Max.X, point.X), MathF.Max(Max.Y, point.Y), MathF.Max(Max.Z, point.Z)));

    public override string ToString() => $"centre {Centre} size {Size}";
}
