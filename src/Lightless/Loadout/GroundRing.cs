using System;
using UnityEngine;

namespace Lightless.Loadout;

/// <summary>
/// Offsets for laying items out in a ring on the ground, far enough apart that neighbours keep a set gap.
/// </summary>
internal static class GroundRing
{
    /// <summary>
    /// Ring radius at which <paramref name="count"/> evenly spaced items are <paramref name="spacing"/> apart;
    /// never less than <paramref name="minRadius"/>.
    /// </summary>
    public static float Radius(int count, float minRadius, float spacing)
    {
        // With 0 or 1 item there is no neighbour gap to keep.
        if (count < 2)
        {
            return minRadius;
        }

        // chord c between neighbours is 2·R·sin(π/n) for an even ring; hold the gap at `spacing`
        double gap = spacing / (2.0 * Math.Sin(Math.PI / count));
        // With 6 items 1 m apart, sin(π/6) = 0.5, so R = 1 m. With 2 items, R = spacing / 2,
        // unless minRadius is larger.
        return (float)Math.Max(minRadius, gap);
    }

    /// <summary>
    /// <paramref name="count"/> ring offsets on the ground at the <see cref="Radius"/> distance, the first one at
    /// <paramref name="startAngle"/> (radians).
    /// </summary>
    public static (float X, float Z)[] Offsets(int count, float minRadius, float spacing, float startAngle)
    {
        if (count <= 0)
        {
            return Array.Empty<(float X, float Z)>();
        }

        float radius = Radius(count, minRadius, spacing);
        var offsets = new (float X, float Z)[count];
        for (int i = 0; i < count; i++)
        {
            // Spots step by 2π/count from startAngle; cos gives X and sin gives Z.
            double angle = startAngle + 2.0 * Math.PI * i / count;
            offsets[i] = ((float)(radius * Math.Cos(angle)), (float)(radius * Math.Sin(angle)));
        }

        return offsets;
    }
}
