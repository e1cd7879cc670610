/*
 * Decides when the next pair of eyes may appear. Step counts UntilNext down while fear strength is
 * positive, and returns true once it reaches zero, and keeps doing so until Spawned sets a new gap
 * or NotFound sets a three-second retry. Zero strength or Reset disarms it, so the next arming
 * starts with the halved first gap.
 */
using System;

namespace Lightless.Dread;

/// <summary>Timing for when the next pair of eyes may appear.</summary>
internal sealed class EyeSchedule
{
    private bool _armed;

    /// <summary>Seconds until the next chance to show a pair.</summary>
    public float UntilNext { get; private set; }

    public bool Step(float deltaTime, float strength, float interval, bool pairShowing, float random01)
    {
        if (strength <= 0f)
        {
            _armed = false;
            return false;
        }

        if (!_armed)
        {
            _armed = true;
            UntilNext = EyeRules.FirstGap(strength, interval, random01);
        }

        // The countdown pauses while a pair is on screen.
        if (pairShowing)
        {
            return false;
        }

        UntilNext -= Math.Max(deltaTime, 0f);
        return UntilNext <= 0f;
    }

    public void Spawned(float strength, float interval, float random01) =>
        UntilNext = EyeRules.NextGap(strength, interval, random01);

    public void NotFound() => UntilNext = EyeRules.RetrySeconds;

    public void Reset()
    {
        _armed = false;
        UntilNext = 0f;
    }
}
