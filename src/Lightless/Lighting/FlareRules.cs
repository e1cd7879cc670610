using System;

namespace Lightless.Lighting;

internal static class FlareRules
{
    public const float MaxFadeSeconds = 8f;

    // The last share of a flare's burn fades it out, capped at MaxFadeSeconds.
    private const float FadeShareOfBurn = 0.25f;
    private const float FadedRangeShare = 0.4f;
    private const float SlowShare = 0.7f;

    public static bool BurnsOut(float burnSeconds) => burnSeconds > 0f;

    /// <summary>
    /// Example: a 20 s burn fades over 5 s, and a 60 s burn would give 15 s but is capped at 8. A
    /// negative burn gives 0.
    /// </summary>
    public static float FadeSeconds(float burnSeconds) =>
        Math.Min(MaxFadeSeconds, Math.Max(burnSeconds, 0f) * FadeShareOfBurn);

    // Full brightness until the fade window before burnSeconds, then a linear ramp down to nothing at
    // burnSeconds. An unburnable flare holds full.
    public static float Strength(float litSeconds, float burnSeconds)
    {
        if (!BurnsOut(burnSeconds))
        {
            return 1f;
        }
        var remaining = burnSeconds - litSeconds;
        if (remaining <= 0f)
        {
            return 0f;
        }
        var fade = FadeSeconds(burnSeconds);
        // Example: burn 20 s, lit 17 s, so remaining 3 s over a 5 s fade gives 0.6. Fade is above
        // zero whenever BurnsOut holds, so this never divides by zero.
        return remaining >= fade ? 1f : remaining / fade;
    }

    // The consumer's share of its range: FadedRangeShare at no strength, the whole range at full strength.
    public static float RangeShare(float strength) =>
        FadedRangeShare + 0.6f * Math.Min(Math.Max(strength, 0f), 1f);

    public static float Reach(float range, float strength) => range * RangeShare(strength);

    // Seeded 0..1 values weighted so the slow sway dominates, as a candle's flicker does.
    public static float Flicker(float slow, float fast, float depth) =>
        1f + (((slow - 0.5f) * 2f * SlowShare) + ((fast - 0.5f) * 2f * 0.3f)) * depth;

    // Flare smoke rises quickly to half alpha, thins through the first third and is gone by 0.65 of its life.
    // Keys are (time fraction, alpha fraction).
    public static readonly (float Time, float Alpha)[] SmokeAlphaKeys =
    {
        (0f, 0f), (0.04f, 0.5f), (0.3f, 0.16f), (0.65f, 0f),
    };
}
