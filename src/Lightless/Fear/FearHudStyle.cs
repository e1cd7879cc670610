using System;
using Lightless.Models;

namespace Lightless.Fear;

/// <summary>
/// The meter's look and reactions, UI-free and renderer-free: the per-tier fill colours, the ease toward a changing
/// target colour, a short-lived pulse when the tier escalates (relaxing never pulses), and the reference-tick
/// positions. The ticks sit at the configured Uneasy/Afraid thresholds as fixed fractions of the bar.
/// </summary>
internal static class FearHudStyle
{
    // The three tier colours.
    public static readonly Rgb Violet = new(0.58f, 0.42f, 0.90f);
    public static readonly Rgb Magenta = new(0.88f, 0.26f, 0.76f);
    public static readonly Rgb Crimson = new(0.68f, 0.10f, 0.16f);

    /// <summary>Rate of the colour ease: the display closes ~95% toward a new tier in 300 ms.</summary>
    public const float BlendRate = 10.0f;
    /// <summary>A tier escalation's pulse lasts this long...</summary>
    public const float PulseSeconds = 0.35f;
    /// <summary>...ramps to full strength over the first 60 ms...</summary>
    public const float PulseAttackSeconds = 0.06f;
    /// <summary>...pushes the fill this far toward white at full strength...</summary>
    public const float PulseBrighten = 0.55f;
    /// <summary>...and grows the pip this much at full strength.</summary>
    public const float PulseGrow = 0.06f;

    /// <summary>The fill colour for a display tier; Calm and Uneasy share violet.</summary>
    public static Rgb TierColour(FearTier tier) => tier switch
    {
        FearTier.Afraid => Magenta,
        FearTier.Terrified => Crimson,
        _ => Violet,
    };

    /// <summary>
    /// Exponential ease from current toward target: frame-rate independent and never overshooting. A negative
    /// deltaTime is treated as zero, which leaves current unchanged.
    /// </summary>
    public static Rgb Blend(Rgb current, Rgb target, float deltaTime)
    {
        // fraction = 1 − e^(−10·dt). dt 0.3 gives about 0.95, and dt 1/60 gives about 0.15.
        // Several small steps toward a fixed target compound to the same result as one step of
        // their total length.
        float fraction = 1f - (float)Math.Exp(-BlendRate * Math.Max(deltaTime, 0f));
        return Rgb.Lerp(current, target, fraction);
    }

    /// <summary>
    /// The pulse's 0..1 strength: ramps up linearly over a short attack, then decays quadratically to zero.
    /// Out-of-window times are 0.
    /// </summary>
    public static float PulseEnvelope(float elapsed)
    {
        if (elapsed < 0f || elapsed >= PulseSeconds)
        {
            return 0f;
        }
        if (elapsed < PulseAttackSeconds)
        {
            // At 30 ms the strength is 0.5.
            return elapsed / PulseAttackSeconds;
        }
        // Decays over the remaining 0.29 s. At 0.205 s, remaining is 0.5, so the strength is 0.25.
        float remaining = 1f - (elapsed - PulseAttackSeconds) / (PulseSeconds - PulseAttackSeconds);
        return remaining * remaining;
    }

    /// <summary>Whether a tier change is an escalation, which is the only thing that pulses.</summary>
    public static bool Pulses(FearTier previous, FearTier current) => current > previous;

    /// <summary>
    /// The clamped Uneasy/Afraid reference positions as tick fractions along the bar: NaN when disabled (at 0) or at
    /// the far edge of the bar, where a tick would add nothing.
    /// </summary>
    public static (float Uneasy, float Afraid) Ticks(float uneasyAt, float afraidAt)
    {
        float uneasy = Clamp01(uneasyAt);
        // Afraid never sits below Uneasy, the same rule FearMeter applies. Uneasy 0.6 with Afraid
        // 0.4 puts both ticks at 0.6.
        float afraid = System.Math.Max(uneasy, Clamp01(afraidAt));
        return (Drawn(uneasy), Drawn(afraid));
    }

    /// <summary>NaN when the tick is off or at the far edge of the bar; the position itself otherwise.</summary>
    private static float Drawn(float position) =>
        position > 0f && position < 1f ? position : float.NaN;

    private static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
}
