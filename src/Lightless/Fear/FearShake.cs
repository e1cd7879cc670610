using UnityEngine;

namespace Lightless.Fear;

/// <summary>
/// Periodic camera shake that worsens as the fear climbs.
///
/// Only the local camera shakes, through <see cref="GamefeelHandler"/>.
///
/// Cosmetic, so any machine differences are deliberately acceptable.
/// </summary>
internal static class FearShake
{
    private const float ShakeSeconds = 1.5f;
    private const float ShakeScale = 10f;
    private const float IntervalJitter = 0.25f;

    private static float _untilNext;

    public static void Tick()
    {
        Settings settings = Plugin.Settings;
        float strength = settings.FearShakeStrength.Value;
        float tremor = FearDriver.Active ? FearDriver.Meter.Tremor : 0f;

        if (tremor <= 0f || strength <= 0f || GamefeelHandler.instance == null)
        {
            // Reset so that the first shake fires at once when fear returns.
            _untilNext = 0f;
            return;
        }

        // Scaled time: the countdown stops while the time scale is 0.
        _untilNext -= Time.deltaTime;
        if (_untilNext > 0f) return;

        GamefeelHandler.instance.AddPerlinShake(strength * tremor, ShakeSeconds, ShakeScale);

        // The worse it is, the sooner — a terrified character shakes like one, not like a timer.
        float worse = Mathf.InverseLerp(0.35f, 1f, tremor);
        // Worked example: with an interval of 4, a tremor of 0.35 or less gives 5.6 s and a tremor
        // of 1 gives 2.4 s, each varied by up to ±25%.
        _untilNext = settings.FearShakeInterval.Value * Mathf.Lerp(1.4f, 0.6f, worse) * Random.Range(1f - IntervalJitter, 1f + IntervalJitter);
    }

    public static void Restore()
    {
        _untilNext = 0f;
    }
}
