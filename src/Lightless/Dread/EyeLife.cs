using System;

namespace Lightless.Dread;

/// <summary>
/// One pair of eyes' lifecycle: opening, watching and blinking, then closing down. Direction, facing, light
/// readings, the clock and the geometry stay with the presenter.
/// </summary>
internal sealed class EyeLife
{
    private readonly Func<float> _random;
    private float _phaseTime;
    private float _untilBlink;
    private float _closeFromOpenness;
    private float _closeFromBrightness;

    public EyeLife(Func<float> random01)
    {
        _random = random01;
        // The blink gap is 3 to 6 s and counts down only while watching.
        _untilBlink = NextBlink();
    }

    public EyePhase Phase { get; private set; }

    public float Age { get; private set; }

    public float Openness { get; private set; }

    public float Brightness { get; private set; }

    public EyeVanish Reason { get; private set; }

    /// <summary>Advances one frame. The result is <c>true</c> once, on the frame the closing is first decided.</summary>
    public bool Step(float deltaTime, EyeVanish vanish)
    {
        var elapsed = Math.Max(deltaTime, 0f);
        // Age keeps running through every phase; Enter resets only the phase clock.
        Age += elapsed;
        _phaseTime += elapsed;
        var justClosed = false;

        // Once closing or gone, a later reason says nothing new: no second sound, no reason swap.
        if (vanish != EyeVanish.None && Phase is not (EyePhase.Closing or EyePhase.Gone))
        {
            Reason = vanish;
            // Closing fades from the current levels, so a pair cut off mid-opening or mid-blink
            // never jumps to full first.
            _closeFromOpenness = Openness;
            _closeFromBrightness = Brightness;
            Enter(EyePhase.Closing);
            justClosed = true;
        }

        // The Closing case runs on the same frame a reason arrives, with phase time at zero.
        switch (Phase)
        {
            case EyePhase.Opening:
                // Opening takes one second, with openness and glow rising together.
                var lit = EyeRules.Clamp01(_phaseTime / EyeRules.OpenSeconds);
                Openness = lit;
                Brightness = lit;
                if (lit >= 1f)
                {
                    Enter(EyePhase.Watching);
                }

                break;

            case EyePhase.Watching:
                Openness = 1f;
                Brightness = 1f;
                _untilBlink -= elapsed;
                if (_untilBlink <= 0f)
                {
                    Enter(EyePhase.Blinking);
                }

                break;

            case EyePhase.Blinking:
                // Closing takes a twentieth of a second, staying shut three times as long, opening a twentieth again.
                Openness = BlinkOpenness(_phaseTime);
                Brightness = 1f;
                // A blink lasts 0.25 s; openness is forced to 1 to cover the last partial step.
                if (_phaseTime >= BlinkSeconds)
                {
                    Openness = 1f;
                    _untilBlink = NextBlink();
                    Enter(EyePhase.Watching);
                }

                break;

            case EyePhase.Closing:
                // Openness reaches zero in 0.1 s while brightness takes 0.4 s, and only the longer
                // one ends the phase.
                Openness = _closeFromOpenness * (1f - EyeRules.Clamp01(_phaseTime / EyeRules.CloseSeconds));
                Brightness = _closeFromBrightness * (1f - EyeRules.Clamp01(_phaseTime / EyeRules.FadeOutSeconds));
                if (_phaseTime >= EyeRules.FadeOutSeconds)
                {
                    Openness = 0f;
                    Brightness = 0f;
                    Enter(EyePhase.Gone);
                }

                break;

            // Gone is never left on its own.
            case EyePhase.Gone:
                break;
        }

        return justClosed;
    }

    /// <summary>A whole open-closed-open blink, in seconds.</summary>
    public static float BlinkSeconds =>
        EyeRules.LidSeconds + EyeRules.BlinkShutSeconds + EyeRules.LidSeconds;

    // The lid closes, stays shut, then opens again.
    private static float BlinkOpenness(float time)
    {
        if (time < EyeRules.LidSeconds)
        {
            return 1f - time / EyeRules.LidSeconds;
        }

        var reopening = time - EyeRules.LidSeconds - EyeRules.BlinkShutSeconds;
        // Past the reopen time, the clamp holds openness at 1.
        return reopening <= 0f ? 0f : EyeRules.Clamp01(reopening / EyeRules.LidSeconds);
    }

    private float NextBlink() => EyeRules.Lerp(EyeRules.MinBlinkGap, EyeRules.MaxBlinkGap,
        EyeRules.Clamp01(_random()));

    private void Enter(EyePhase phase)
    {
        Phase = phase;
        _phaseTime = 0f;
    }
}
