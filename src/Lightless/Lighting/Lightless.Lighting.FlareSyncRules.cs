namespace Lightless.Lighting;

using System;

/// <summary>
/// Which clock and which burn settings a flare goes by, so every machine in a room can agree on one
/// flare.
/// </summary>
internal static class FlareSyncRules
{
    /// How far ahead the host's start may read before it is distrusted: two machines' clocks never
    /// quite agree.
    public const double ClockSlackSeconds = 1d;

    /// Seconds since the host's round began, unless the host's start is unknown (NaN) or lies more
    /// than the clock slack in the future.
    public static bool TryHostSeconds(double now, double hostStart, out float seconds)
    {
        var gap = now - hostStart;

        // A NaN host start makes the gap NaN. A start up to one second ahead is still accepted and
        // reads as zero seconds.
        if (double.IsNaN(gap) || gap < -ClockSlackSeconds)
        {
            seconds = 0f;
            return false;
        }

        seconds = (float)Math.Max(gap, 0d);
        return true;
    }

    /// How long the flare has burned: the host's clock when it is known, the machine's own
    /// countdown otherwise.
    public static float LitSeconds(float localSeconds, double now, double? hostStart) =>
        hostStart is { } start && TryHostSeconds(now, start, out var seconds) ? seconds : localSeconds;

    /// <summary>
    /// The host's burn and range always win when they are known. Without them the machine uses its
    /// own.
    /// </summary>
    public static (float Burn, float Range) Settings(float ownBurn, float ownRange,
        (float Burn, float Range)? host) => host ?? (ownBurn, ownRange);
}
