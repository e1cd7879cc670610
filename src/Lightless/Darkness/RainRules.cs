using System;

namespace Lightless.Darkness;

// Pure arithmetic lifted out of RainStreaks' particle work: the emission rate
// when the streak layer is wanted, and the direction a falling drop travels
// when wind leans it with the storm.
internal static class RainRules
{
    public const float MinStrength = 0.02f;

    // Horizontal lean per unit of wind at full storm strength.
    public const float Slant = 0.25f;

    public static float Rate(float strength, bool playing, bool rendererOn, float maxRate)
    {
        // Below MinStrength there is no emission at all rather than a trickle.
        if (!playing || !rendererOn || strength < MinStrength) return 0f;
        // Strength 0.5 at maxRate 2200 gives 1100 per second; values above 1 clamp to maxRate.
        return maxRate * Clamp01(strength);
    }

    // Unit travel direction for a wind vector and the storm strength driving
    // it; straight down when there is none.
    public static (float X, float Y, float Z) FallDirection(float windX, float windZ, float strength)
    {
        float lean = Slant * Clamp01(strength);
        float x = windX * lean;
        float z = windZ * lean;
        // The vertical part is fixed at -1, so length is never below 1. Wind (1, 0) at full
        // strength gives (0.24, -0.97, 0).
        float length = (float)Math.Sqrt(x * x + 1f + z * z);
        return (x / length, -1f / length, z / length);
    }

    private static float Clamp01(float value)
        => value < 0f ? 0f : value > 1f ? 1f : value;
}
