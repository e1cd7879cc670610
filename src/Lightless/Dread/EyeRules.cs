using System;

namespace Lightless.Dread;

/// <summary>
/// Facts seen one pair at a time.
/// </summary>
internal readonly record struct EyeSenses(bool Lit, float StareSeconds, float Distance,
    float VanishDistance, float Age, float Strength, bool IgnoreFear);

/// <summary>Plain rules for the eyes' timing and placement.</summary>
internal static class EyeRules
{
    public const float MaxFearIntervalShare = 0.5f;
    public const float IntervalJitter = 0.4f;
    public const float FirstGapShare = 0.5f;
    public const float RetrySeconds = 3f;
    public const float OpenSeconds = 1f;
    public const float MinBlinkGap = 3f;
    public const float MaxBlinkGap = 6f;
    public const float LidSeconds = 0.05f;
    public const float BlinkShutSeconds = 0.15f;
    public const float CloseSeconds = 0.1f;
    public const float FadeOutSeconds = 0.4f;
    public const float LifetimeSeconds = 12f;
    public const float StareAngle = 4.5f;
    public const float StareSeconds = 1.5f;
    public const float NearDistance = 8f;
    public const float NearMargin = 1.5f;
    public const float MinViewAngle = 12f;
    public const float ViewEdgeMargin = 6f;
    public const float MinHeight = 0.4f;
    public const float MaxHeight = 1.6f;
    public const float MinSpacing = 0.3f;
    public const float MaxSpacing = 0.5f;

    /// <summary>Fear makes the wait shorter until the configured interval is halved.</summary>
    public static float NextGap(float strength, float interval, float random01)
    {
        // Fear below 0.35 leaves the wait unchanged, and full fear halves it. Strength 0.675 gives
        // a share of 0.5 and a factor of 0.75.
        var share = Clamp01((strength - 0.35f) / (1f - 0.35f));
        // A negative interval counts as zero, which makes the gap zero.
        var baseGap = Math.Max(interval, 0f) * Lerp(1f, MaxFearIntervalShare, share);
        // ±40% jitter: interval 60 at full fear gives 30, spread over 18 to 42.
        return baseGap * (1f + IntervalJitter * (2f * Clamp01(random01) - 1f));
    }

    public static float FirstGap(float strength, float interval, float random01) =>
        FirstGapShare * NextGap(strength, interval, random01);

    /// <summary>
    /// The reachable range of the eye's distance: the near edge is never negative and the far edge is
    /// never nearer than the near edge.
    /// </summary>
    public static (float Near, float Far) Distances(float minDistance, float maxDistance)
    {
        var near = Math.Max(minDistance, 0f);
        return (near, Math.Max(near, maxDistance));
    }

    /// <summary>The distance at which the eye counts as approached — what <see cref="VanishReason"/> tests.</summary>
    public static float VanishDistance(float minDistance) => Math.Max(0f, Math.Min(NearDistance, minDistance - NearMargin));

    /// <summary>
    /// The reachable range of the eye's bearing off the view direction. The near edge is
    /// <see cref="MinViewAngle"/>; the far edge stays <see cref="ViewEdgeMargin"/> inside the field of view,
    /// but never below the near edge.
    /// </summary>
    public static (float Near, float Far) Bearings(float horizontalFieldOfView)
    {
        // A 90° view gives a range of 12 to 39; any view up to 36° collapses to exactly 12.
        var far = horizontalFieldOfView * 0.5f - ViewEdgeMargin;
        return (MinViewAngle, Math.Max(MinViewAngle, far));
    }

    public static float Height(float random01) => Lerp(MinHeight, MaxHeight, Clamp01(random01));

    public static float Spacing(float random01) => Lerp(MinSpacing, MaxSpacing, Clamp01(random01));

    /// <summary>Time spent looking straight at the eye; looking away resets it.</summary>
    public static float Stare(float stareSeconds, float deltaTime, float viewAngle) =>
        viewAngle <= StareAngle ? stareSeconds + Math.Max(deltaTime, 0f) : 0f;

    /// <summary>What the eye's senses say it has closed for, if anything. Fear outranks the watcher's light.</summary>
    public static EyeVanish VanishReason(in EyeSenses senses)
    {
        // The order sets priority: fear, light, approach, stare, then age. Strength of exactly
        // zero counts as faded.
        if (senses.Strength <= 0f && !senses.IgnoreFear)
        {
            return EyeVanish.FearFaded;
        }

        if (senses.Lit)
        {
            return EyeVanish.Lit;
        }

        // VanishDistance turns minDistance 5 into 3.5 and 10 into the cap of 8. Anything up to 1.5
        // gives 0, so only contact counts.
        if (senses.Distance <= senses.VanishDistance)
        {
            return EyeVanish.Approached;
        }

        if (senses.StareSeconds >= StareSeconds)
        {
            return EyeVanish.StaredAt;
        }

        return senses.Age >= LifetimeSeconds ? EyeVanish.Expired : EyeVanish.None;
    }

    internal static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

    internal static float Lerp(float from, float to, float t) => from + (to - from) * t;
}
