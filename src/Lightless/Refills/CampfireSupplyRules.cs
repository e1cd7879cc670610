using System;
using System.Collections.Generic;
using Lightless.Loadout;

namespace Lightless.Refills;

/// <summary>What a campfire leaves the team, as decisions over plain numbers.</summary>
internal static class CampfireSupplyRules
{
    /// <summary>The refill for a player's emptiest light, or a roll when all of their lights are already full.</summary>
    /// <param name="lights">What the player carries, in backpack order.</param>
    public static RefillKind RefillFor(IReadOnlyList<LightLevel> lights, double roll)
    {
        // The index into lights, or -1 when no light needs filling: none carried, all full, or
        // none refillable.
        var emptiest = RefillRules.PickEmptiest(lights);

        // With nothing to fill, a roll below 0.5 gives lamp oil and anything else gives batteries.
        return emptiest >= 0
            ? Refill(lights[emptiest].Kind)
            : roll < 0.5 ? RefillKind.LampOil : RefillKind.Batteries;
    }

    /// <summary>
    /// What each player gets, in the order of <paramref name="players"/>.
    /// A roll is only taken for a player whose lights are all full, so a player with a light that needs filling uses none.
    /// </summary>
    public static List<RefillKind> RefillsFor(IEnumerable<IReadOnlyList<LightLevel>> players, Func<double> roll)
    {
        var refills = new List<RefillKind>();

        foreach (var lights in players)
        {
            // roll() is called only for a player with nothing to fill, so other players never use
            // up a roll. The 0 passed for them is never read.
            refills.Add(RefillRules.PickEmptiest(lights) < 0 ? RefillFor(lights, roll()) : RefillFor(lights, 0));
        }

        return refills;
    }

    /// <summary>Which container fills a light.</summary>
    public static RefillKind Refill(LightKind kind) => kind switch
    {
        LightKind.Flashlight => RefillKind.Batteries,
        _ => RefillKind.LampOil,
    };

    /// <summary>The light a campfire may give over, a flashlight or a lantern.</summary>
    public static LightKind SpareLight(double roll) => roll < 0.5 ? LightKind.Lantern : LightKind.Flashlight;

    /// <summary>The spare light's fuel, its share of a full capacity clamped to 0..1.</summary>
    public static float SpareFuel(float capacity, float share) => capacity * Math.Min(Math.Max(share, 0f), 1f);
}
