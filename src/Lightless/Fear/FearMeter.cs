using System;

namespace Lightless.Fear;

/// <summary>
/// The fear meter's deterministic core: a continuous value in [0, 1] driven by the player's light level and by
/// explicit raises. Being lit relaxes it toward zero at one pace and darkness builds it toward one at another, with
/// display tiers at two configured thresholds. A pure state machine over plain inputs.
/// </summary>
internal sealed class FearMeter
{
    /// <summary>Display tiers relax `TierHysteresis` below their entry threshold, so the label cannot chatter on a
    /// value flickering around an edge.</summary>
    public const float TierHysteresis = 0.05f;

    /// <summary>The broadcast strength a tier carries on entry.</summary>
    public const float EntryStrength = 0.35f;

    /// <summary>Lower bound on the cooldown set after a panic.</summary>
    public const float MinPanicCooldown = 1.0f;
    /// <summary>
    /// Floor on both timings, so a zero setting cannot divide by zero. The rate then tops out at
    /// 100 per second.
    /// </summary>
    private const float MinSeconds = 0.01f;

    /// <summary>
    /// Both thresholds start at 1 and take the tuning only on Step, Raise or ForcePanic. Before the
    /// first of these, only Calm and Terrified are reachable.
    /// </summary>
    private float _uneasyAt = 1f;
    private float _afraidAt = 1f;

    /// <summary>Current fear in [0, 1]: 0 is calm (light-filled), 1 is terrified.</summary>
    public float Value { get; private set; }

    /// <summary>Terrified while the value is at maximum; Afraid at or above the Afraid threshold; Uneasy at or above
    /// the Uneasy threshold; Calm otherwise. Between a tier's entry threshold and `TierHysteresis` below it, a
    /// settling meter holds the higher tier.</summary>
    public FearTier Tier { get; private set; }

    /// <summary>Seconds until another cap panic may fire; at or below zero, eligible.</summary>
    public float PanicCooldown { get; private set; }

    /// <summary>Strength of the Uneasy broadcast: zero below Uneasy, `EntryStrength` on entering it, climbing to 1.</summary>
    public float Dread => TierStrength(FearTier.Uneasy, _uneasyAt);

    /// <summary>Strength of the Afraid broadcast, the same shape for its own threshold.</summary>
    public float Tremor => TierStrength(FearTier.Afraid, _afraidAt);

    /// <summary>
    /// Advances one frame. Natural ticks drift toward the value light demands - up when dark at `1 / SecondsToMax`
    /// per second, down when lit at `1 / SecondsToClear` - and a forced tick jumps straight to `forcedValue` (the
    /// debug lever), clamped. Reaching 1 by either path fires the panic fallback when enabled and not cooling down.
    /// Returns whether this step fired a cap panic.
    /// </summary>
    public bool Step(float deltaTime, float lightLevel, in FearTuning tuning, float forcedValue = -1f)
    {
        _uneasyAt = Clamp01(tuning.UneasyAt);
        _afraidAt = Math.Max(_uneasyAt, Clamp01(tuning.AfraidAt));
        // A negative deltaTime counts as zero. The cooldown ticks down before this step's panic
        // check.
        float delta = Math.Max(deltaTime, 0f);
        PanicCooldown = Math.Max(PanicCooldown - delta, 0f);
        bool panicked;
        if (forcedValue >= 0f)
        {
            Value = Clamp01(forcedValue);
        }
        else
        {
            float light = Clamp01(lightLevel);
            // Light 0.25 with SecondsToMax 8 and SecondsToClear 4 gives 0.75/8 − 0.25/4 ≈ +0.031
            // per second. Drift is zero at light = SecondsToClear / (SecondsToMax +
            // SecondsToClear), here 1/3.
            float drift = (1f - light) / Math.Max(tuning.SecondsToMax, MinSeconds)
                        - light / Math.Max(tuning.SecondsToClear, MinSeconds);
            Value = Clamp01(Value + drift * delta);
        }
        // Checked after either path, so a forced value of 1 can panic too. During a cooldown the
        // value stays at 1 and the tier at Terrified.
        panicked = Value >= 1f && tuning.PanicEnabled && PanicCooldown <= 0f;
        if (panicked)
        {
            Value = Math.Min(Clamp01(tuning.PanicFallback), Value);
            // Set after this step's countdown, so the full cooldown starts with the next Step.
            PanicCooldown = Math.Max(tuning.PanicCooldown, MinPanicCooldown);
        }
        UpdateTier();
        return panicked;
    }

    /// <summary>
    /// The panic fallback, callable directly (the "cap panic now" debug lever): value drops to the panic fallback,
    /// the cooldown restarts (floor of one second), and the tier updates.
    /// </summary>
    public void ForcePanic(in FearTuning tuning)
    {
        _uneasyAt = Clamp01(tuning.UneasyAt);
        _afraidAt = Math.Max(_uneasyAt, Clamp01(tuning.AfraidAt));
        Value = Clamp01(tuning.PanicFallback);
        PanicCooldown = Math.Max(tuning.PanicCooldown, MinPanicCooldown);
        UpdateTier();
    }

    /// <summary>
    /// Raises fear by a fixed amount, clamped at 1. Only ever raises (a non-positive amount is a no-op); the tier
    /// updates, and a value raised to 1 is handled by the next Step like any other crossing.
    /// </summary>
    public void Raise(float amount, in FearTuning tuning)
    {
        _uneasyAt = Clamp01(tuning.UneasyAt);
        _afraidAt = Math.Max(_uneasyAt, Clamp01(tuning.AfraidAt));
        Value = Clamp01(Value + Math.Max(0f, amount));
        UpdateTier();
    }

    /// <summary>Back to calm (value 0, tier Calm) with the panic cooldown fully cleared.</summary>
    public void Reset()
    {
        // The thresholds are kept; only value, tier and cooldown reset.
        Value = 0f;
        Tier = FearTier.Calm;
        PanicCooldown = 0f;
    }

    /// <summary>
    /// Escalation is immediate; relaxation needs the value to fall more than `TierHysteresis` below the entry
    /// threshold, except at zero, which always relaxes fully.
    /// </summary>
    private void UpdateTier()
    {
        FearTier entered = TierAt(Value);
        // These comparisons assume FearTier values rise with fear.
        if (entered > Tier)
        {
            Tier = entered;
            return;
        }
        // Testing value + 0.05 holds a tier until the value falls more than 0.05 below its entry.
        // With Uneasy at 0.4, a value of 0.37 stays Uneasy and 0.34 drops to Calm. One step may
        // drop several tiers.
        FearTier relaxed = Value <= 0f ? TierAt(0f) : TierAt(Value + TierHysteresis);
        if (relaxed < Tier)
        {
            Tier = relaxed;
        }
    }

    /// <summary>The tier a value names absent hysteresis.</summary>
    private FearTier TierAt(float value)
    {
        if (value >= 1f)
        {
            return FearTier.Terrified;
        }
        // Afraid is tested first, so equal thresholds name Afraid. With an Uneasy threshold of 0,
        // every value names at least Uneasy.
        if (value >= _afraidAt)
        {
            return FearTier.Afraid;
        }
        if (value >= _uneasyAt)
        {
            return FearTier.Uneasy;
        }
        return FearTier.Calm;
    }

    /// <summary>
    /// The broadcast strength of a threshold's tier while the tier is active: `EntryStrength` at the threshold,
    /// climbing to 1 as the value nears 1.
    /// </summary>
    private float TierStrength(FearTier tier, float threshold)
    {
        // A higher tier counts as having this one active, so Terrified gives a non-zero Dread and
        // Tremor.
        if (Tier < tier)
        {
            return 0f;
        }
        // at 1 the tier has no headroom above it: full strength
        float climb = threshold >= 1f ? 1f : Clamp01((Value - threshold) / (1f - threshold));
        return EntryStrength + (1f - EntryStrength) * climb;
    }

    private static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
}
