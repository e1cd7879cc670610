using System.Collections.Generic;
using Common.Characters;
using UnityEngine;

namespace Lightless.Flares;

/// <summary>
/// The loading rules, gathering each carried item down to an
/// <see cref="AmmoSlot"/> so that what is chosen is decided on values rather than
/// on engine types, and so is settled without a game running.
/// </summary>
internal static class FlareAmmo
{
    /// <summary>
    /// Settles which of the character's carried flares feeds the gun, from what the
    /// character carries at the moment of the call.
    /// </summary>
    /// <returns>False when nothing carried qualifies, leaving <paramref name="flare"/> unset.</returns>
    public static bool TryPick(Character character, out CarriedItem flare)
    {
        // An out parameter must be set on every path, including the early return.
        flare = default;
        if (character == null)
        {
            return false;
        }

        CharacterSlots.Collect(character, SlotScope.Carried, Carried);
        // Slots is rebuilt in Carried's order, so the index picked from Slots names the same entry
        // in Carried.
        Slots.Clear();
        foreach (var carried in Carried)
        {
            Slots.Add(new AmmoSlot(carried.Slot != null && IsFlare(carried.Item), IsLit(carried.Data), carried.IsSelected));
        }

        var picked = FlareGunRules.PickAmmo(Slots);
        if (picked >= 0)
        {
            flare = Carried[picked];
        }

        // Both lists are cleared after each pick, so no carried item stays referenced between
        // calls.
        Carried.Clear();
        Slots.Clear();
        return picked >= 0;
    }

    public static bool IsFlare(Item item) => item != null && item.TryGetComponent<Flare>(out _);

    public static bool IsLit(ItemInstanceData data) =>
        data != null && data.TryGetDataEntry(DataEntryKey.FlareActive, out BoolItemData lit) && lit.Value;

    /// <summary>Empties the shared working lists.</summary>
    public static void Restore()
    {
        Carried.Clear();
        Slots.Clear();
    }

    /// <summary>
    /// These lists are shared across calls, so calls into TryPick must not overlap.
    /// </summary>
    private static readonly List<CarriedItem> Carried = new();
    private static readonly List<AmmoSlot> Slots = new();
}
