/*
 * Pure arithmetic for hunt levels. A panic or a reprieve moves the level by 1/panicsToGrab, while
 * alone time and campfire time move it at a per-second rate, and every result passes through
 * Normalise. It also rounds levels to 5 % steps and packs the published pair.
 */
using System;

namespace Lightless.Stalker;

internal static class HuntRules
{
    public const int PercentStep = 5;
    public const int FullPercent = 100;
    private const float FullEpsilon = 0.0001f;
    /// <summary>
    /// Divisors are floored at this value, so a zero or negative setting gives a very large step
    /// instead of a division by zero.
    /// </summary>
    private const float MinDivisor = 0.01f;

    public static float AfterPanic(float level, float panicsToGrab) =>
        Normalise(level + 1f / Math.Max(panicsToGrab, MinDivisor));

    public static float AfterAlone(float level, float seconds, float aloneSecondsToGrab) =>
        Normalise(level + Math.Max(seconds, 0f) / Math.Max(aloneSecondsToGrab, MinDivisor));

    public static float AfterReprieve(float level, float panicsToGrab) =>
        Normalise(level - 1f / Math.Max(panicsToGrab, MinDivisor));

    public static float AfterCampfire(float level, float seconds, float campfireSecondsToClear) =>
        Normalise(level - Math.Max(seconds, 0f) / Math.Max(campfireSecondsToClear, MinDivisor));

    /// <summary>
    /// NaN and non-positive levels become 0, and anything at or above 0.9999 becomes exactly 1.
    /// </summary>
    public static float Normalise(float level)
    {
        if (float.IsNaN(level) || level <= 0f)
            return 0f;
        return level >= 1f - FullEpsilon ? 1f : level;
    }

    public static bool IsFull(float level) => Normalise(level) >= 1f;

    public static bool IsAlone(bool otherPlayersExist, float nearestConsciousDistance, float aloneDistance) =>
        otherPlayersExist && nearestConsciousDistance > aloneDistance;

    /// <summary>
    /// Example: 0.37 gives floor(7.4) = 7 steps, which is 35 %. 0.99 gives 19 steps, capped at 95
    /// %, so 100 % appears only for a full level.
    /// </summary>
    public static int ToPercent(float level)
    {
        level = Normalise(level);
        if (level >= 1f)
            return FullPercent;
        var steps = (int)Math.Floor(level * (FullPercent / PercentStep) + FullEpsilon);
        return Math.Min(steps * PercentStep, FullPercent - PercentStep);
    }

    public static float FromPercent(int percent) =>
        Normalise(Math.Min(Math.Max(percent, 0), FullPercent) / 100f);

    public static int[] Pack(int percent, bool alone) => [percent, alone ? 1 : 0];

    /// <summary>
    /// Extra elements are ignored, and percent is clamped to 0..100.
    /// </summary>
    public static bool TryUnpack(object value, out int percent, out bool alone)
    {
        if (value is int[] { Length: >= 2 } packed)
        {
            percent = Math.Min(Math.Max(packed[0], 0), FullPercent);
            alone = packed[1] != 0;
            return true;
        }

        percent = 0;
        alone = false;
        return false;
    }
}
