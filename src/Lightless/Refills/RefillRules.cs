using System;
using System.Collections.Generic;
using Lightless.Loadout;

namespace Lightless.Refills;

/// <summary>The behaviour decisions of the refill and recharge mods, free of game types.</summary>
internal static class RefillRules
{
    /// <summary>A light this close to full has nothing to gain, so one carrying it is ignored.</summary>
    public const float FullTolerance = 0.01f;

    /// <summary>A full light of the kind, whatever state it was left in.</summary>
    public static float AfterRefill(FuelLevel level) => Math.Max(level.Fuel, level.Capacity);

    /// <summary>
    /// The fuel after <paramref name="seconds"/> by a campfire, capped at the capacity.
    /// An empty light comes back in <paramref name="secondsToFull"/>; a fuller one in proportion.
    /// </summary>
    public static float AfterRecharge(FuelLevel level, float secondsToFull, float seconds)
    {
        // A full light, a non-positive time to full or a non-positive frame returns the fuel
        // unchanged, even fuel above capacity.
        if (level.Fuel >= level.Capacity || secondsToFull <= 0f || seconds <= 0f)
        {
            return level.Fuel;
        }

        // Example: capacity 600, 300 s to full and 0.5 s add 1. Fuel 599.5 is then capped at 600.
        return Math.Min(level.Capacity, level.Fuel + level.Capacity * seconds / secondsToFull);
    }

    /// <summary>The light closest to empty, in backpack order so that a tie goes to the first.</summary>
    /// <param name="only">Only this kind counts; a refill for one light doesn't go to another that happens to be emptier.</param>
    public static int PickEmptiest(IReadOnlyList<LightLevel> lights, LightKind? only = null)
    {
        // Stays -1 when nothing qualifies, an empty list included.
        var emptiest = -1;

        for (var i = 0; i < lights.Count; i++)
        {
            var level = lights[i].Level;

            if (only != null && lights[i].Kind != only)
            {
                continue;
            }

            // Nothing to gain from a light that has nothing to hold, from one that is full enough, or from one that can't be refilled.
            if (level.Capacity <= 0f || level.IsFull || !lights[i].Refillable)
            {
                continue;
            }

            // Strictly less is needed to replace, so a tie keeps the earlier light.
            if (emptiest >= 0 && level.Share >= lights[emptiest].Level.Share)
            {
                continue;
            }

            emptiest = i;
        }

        return emptiest;
    }
}
