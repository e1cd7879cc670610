using System;
using System.Numerics;

namespace Lightless.Lighting;

/// <summary>
/// Where a resting flare's light goes: lifted off whatever the flare lies
/// against, without passing through what is above it. Unity and game free.
///
/// On level ground, or where no surface was found, the light is lifted
/// straight up. On a slope it is lifted up and away from the surface at
/// once, so it does not end up back in the hillside.
/// </summary>
internal static class FlarePlacement
{
    /// <summary>
    /// How far a resting flare's light is lifted, when nothing stops it
    /// earlier.
    /// </summary>
    public const float LiftMetres = 2f;

    /// <summary>
    /// Kept between the light and anything the lift would otherwise pass
    /// through.
    /// </summary>
    public const float Clearance = 0.3f;

    /// <summary>
    /// A surface this close to level counts as ground.
    /// </summary>
    public const float GroundCos = 0.9f;

    /// <summary>
    /// Below this length straight up and the surface normal nearly cancel,
    /// as under an overhang, and the normal alone is used.
    /// </summary>
    private const float CeilingLength = 0.3f;

    /// <summary>
    /// Whether a surface is ground for the lift's purposes, from its normal.
    /// No surface found is ground too, where straight up is the answer.
    /// </summary>
    public static bool OnGround(Vector3? surfaceNormal)
    {
        // 0.9 is the cosine of about 26°, so normals within about 26° of straight up are ground.
        return !surfaceNormal.HasValue
            || Vector3.Dot(Normalized(surfaceNormal.Value), Vector3.UnitY) >= GroundCos;
    }

    /// <summary>
    /// The direction the light is lifted along. Straight up on ground and
    /// where no surface was found; on a slope, halfway between straight up
    /// and straight away from the surface, or straight away from it where
    /// those two nearly cancel.
    /// </summary>
    public static Vector3 LiftDirection(Vector3? surfaceNormal)
    {
        if (OnGround(surfaceNormal))
        {
            return Vector3.UnitY;
        }

        var normal = Normalized(surfaceNormal!.Value);
        // A wall's normal (1, 0, 0) gives (1, 1, 0), lifted along (0.71, 0.71, 0). The sum falls
        // under 0.3 only for a normal within about 17° of straight down.
        var diagonal = Vector3.UnitY + normal;

        return diagonal.Length() < CeilingLength ? normal : Vector3.Normalize(diagonal);
    }

    /// <summary>
    /// How far along the lift direction the light goes: the whole of `lift`
    /// where nothing is overhead, otherwise to within `Clearance` of whatever
    /// is, and never back past where it started.
    /// </summary>
    public static float LiftDistance(float lift, float? blockedAt)
    {
        if (!blockedAt.HasValue)
        {
            return Math.Max(0f, lift);
        }

        // A lift of 2 with a hit at 1.5 m goes 1.2 m; a hit at 0.2 m would give −0.1 and stays at
        // 0.
        return Math.Max(0f, Math.Min(lift, blockedAt.Value - Clearance));
    }

    /// <summary>
    /// A zero-length normal reads as straight up.
    /// </summary>
    private static Vector3 Normalized(Vector3 v)
    {
        var length = v.Length();
        return length <= 1e-6f ? Vector3.UnitY : v / length;
    }
}
