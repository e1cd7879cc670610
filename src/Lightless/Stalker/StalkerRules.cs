using System;
using System.Collections.Generic;

namespace Lightless.Stalker;

// The numbers behind the hunt: how often it comes, whether a grab lands, who
// it goes for, how it burns. Pure, so it can be checked without the game.
internal static class StalkerRules
{
    // The spread of the gap between encounters: up to 30% either way.
    public const float GapJitter = 0.3f;

    // At or above this hunt level a grab always lands.
    public const float GrabLevel = 0.999f;

    // A survivor alone is found this much more often.
    public const float AloneEncounterBoost = 1.5f;

    // The least chance a rush grabs with.
    public const float RushGrabFloor = 0.7f;

    public const float FryDrainRate = 2f;     // charge removed per second once out of range

    // The smallest herd push that counts; below it the push is none.
    public const float MinHerdPush = 0.15f;

    // The gap blends from the calm interval to the hunted one as hunt rises,
    // then takes its jitter.
    public static float EncounterGap(float hunt, float interval, float huntedInterval, float random01)
    {
        var level = Clamp01(hunt);
        // Example: interval 120, hunted interval 60 and hunt 0.5 give 90. Jitter then spans 63 to
        // 117.
        var gap = Math.Max(0f, interval + (huntedInterval - interval) * level);
        return gap * (1f + GapJitter * (2f * Clamp01(random01) - 1f));
    }

    public static float EncounterRate(Exposure exposure, float litRate, bool alone = false)
    {
        var rate = exposure switch
        {
            Exposure.Dark => 1f,
            Exposure.OwnLantern => Clamp01(litRate),
            _ => 0f,
        };
        // A survivor alone in the dark gets a rate of 1.5, above 1.
        return alone ? rate * AloneEncounterBoost : rate;
    }

    public static float GrabChance(float hunt, float chanceAtNoHunt)
    {
        if (hunt >= GrabLevel) return 1f;
        var floor = Clamp01(chanceAtNoHunt);
        // The chance climbs linearly from the floor to 1. A floor of 0.4 at hunt 0.5 gives 0.7.
        return floor + (1f - floor) * Clamp01(hunt);
    }

    public static bool RollGrab(float hunt, float chanceAtNoHunt, float random01) =>
        Clamp01(random01) < GrabChance(hunt, chanceAtNoHunt) || hunt >= GrabLevel;

    /// <summary>
    /// Zero or negative attempts still allow one try.
    /// </summary>
    public static int AttemptsAllowed(int attempts) => Math.Max(1, attempts);

    /// <summary>
    /// With 3 attempts, the stalker gives up on the third failure.
    /// </summary>
    public static bool GivesUp(int failedAttempts, int attempts) => failedAttempts >= AttemptsAllowed(attempts);

    public static float RegroupSeconds(float minSeconds, float maxSeconds, float random01)
    {
        var min = Math.Max(0f, minSeconds);
        // Reversed bounds collapse to min, so the result never falls below it.
        var max = Math.Max(min, maxSeconds);
        return min + (max - min) * Clamp01(random01);
    }

    public static (float, float) AppearRange(float minDistance, float maxDistance)
    {
        var min = Math.Max(0f, minDistance);
        return (min, Math.Max(min, maxDistance));
    }

    // The ring just beyond the normal range, as wide as it.
    public static (float, float) AppearFallbackRange(float minDistance, float maxDistance)
    {
        var (min, max) = AppearRange(minDistance, maxDistance);
        // Example: the range 10–30 falls back to 30–50.
        return (max, max + (max - min));
    }

    public static float RushGrabChance(float hunt, float chanceAtNoHunt) =>
        Math.Max(GrabChance(hunt, chanceAtNoHunt), RushGrabFloor);

    public static string? Vulnerability(bool lightOut, bool down) =>
        down ? "down" : lightOut ? "light out" : null;

    // Own lantern first, then by hunt, then company before alone, then the
    // nearest other survivor.
    public static int Compare(in Candidate a, in Candidate b)
    {
        if (a.OwnLantern != b.OwnLantern) return a.OwnLantern ? -1 : 1;

        var byHunt = a.Hunt.CompareTo(b.Hunt);
        // Hunts within 0.001 of each other count as equal. Otherwise the lower hunt sorts first.
        if (Math.Abs(a.Hunt - b.Hunt) > 0.001f && byHunt != 0) return byHunt;

        // A survivor with company sorts before one alone.
        if (a.Alone != b.Alone) return a.Alone ? 1 : -1;

        // The smaller distance to another survivor sorts first.
        return a.NearestOther.CompareTo(b.NearestOther);
    }

    public static float FryCharge(float charge, bool lanternNear, float dt)
    {
        dt = Math.Max(0f, dt);
        charge = Math.Max(0f, charge);
        // Charge builds at 1 per second with a lantern near and drains at 2 away from one. So 3 s
        // of charge drains in 1.5 s.
        return lanternNear ? charge + dt : Math.Max(0f, charge - FryDrainRate * dt);
    }

    /// <summary>
    /// Zero charge is never fried, even when frySeconds is 0 or below.
    /// </summary>
    public static bool IsFried(float charge, float frySeconds) => charge > 0f && charge >= frySeconds;

    // Away from everyone within herdDistance, nearer ones pushing harder.
    // A unit direction, or none when the sum is too weak.
    public static (float, float) HerdPush(IReadOnlyList<(float, float)> offsets, float herdDistance)
    {
        if (herdDistance <= 0f) return (0f, 0f);

        var x = 0f;
        var z = 0f;
        foreach (var (dx, dz) in offsets)
        {
            var distance = MathF.Sqrt(dx * dx + dz * dz);
            // Offsets outside the radius, NaN ones and near-zero ones are skipped. The last would
            // divide by almost nothing.
            if (float.IsNaN(distance) || distance >= herdDistance || distance < 0.001f) continue;

            // The weight falls linearly to 0 at the edge. A survivor 2 m away with herdDistance 10
            // weighs 0.8.
            var weight = 1f - distance / herdDistance;
            x += dx / distance * weight;
            z += dz / distance * weight;
        }

        var length = MathF.Sqrt(x * x + z * z);
        // Pushes that nearly cancel, like two equal and opposite ones, give no push rather than a
        // random direction.
        return length < MinHerdPush ? (0f, 0f) : (x / length, z / length);
    }

    public static bool BurnedAway(float friedSeconds, float fryMaxSeconds) => friedSeconds >= fryMaxSeconds;

    public static bool WentOverCliff(float fallen, bool airborne, float groundBelow, float dropMetres)
    {
        if (float.IsNaN(fallen)) return false;
        if (fallen >= dropMetres) return true;
        // Example: fallen 3 m, airborne, ground 5 m below and a drop of 8 m counts as over the
        // cliff.
        return airborne && !float.IsNaN(groundBelow) && fallen + Math.Max(0f, groundBelow) >= dropMetres;
    }

    /// <summary>
    /// A gapScale below 1 counts as 1, so a reprieve never shortens the gap.
    /// </summary>
    public static float ReprieveGap(float gap, float gapScale) => Math.Max(0f, gap) * Math.Max(1f, gapScale);

    /// <summary>
    /// NaN fails both tests and passes through unchanged.
    /// </summary>
    private static float Clamp01(float value) => value < 0f ? 0f : (value > 1f ? 1f : value);
}
