using System;

namespace Lightless.Lighting;

internal static class LightFalloff
{
    // The share of each reach that is lit at full strength.
    public const float AreaFullShare = 0.6f;
    public const float BeamFullShare = 2f / 3f;

    public static float Area(float distance, float radius) => Fade(distance, radius, AreaFullShare);

    // How far a fire keeps a crew visible: its glow light when it carries one, its own safe radius otherwise.
    public static float FireReach(float safeRadius, float glowRangeScale, bool hasGlow) =>
        hasGlow ? safeRadius * Math.Max(1f, glowRangeScale) : safeRadius;

    public static float Beam(float distanceFromFlashlight, float range) =>
        Fade(distanceFromFlashlight, range, BeamFullShare);

    // Full out to fullShare of the reach, nothing at the reach itself, linear across the band between.
    private static float Fade(float distance, float reach, float fullShare)
    {
        if (reach <= 0f || distance >= reach)
        {
            return 0f;
        }
        var full = reach * fullShare;
        // Example: reach 10 with area share 0.6 is full to 6 m, and at 8 m gives (10 − 8) / (10 −
        // 6) = 0.5. A zero reach returns early, so there is no division by zero.
        return distance <= full ? 1f : (reach - distance) / (reach - full);
    }
}
