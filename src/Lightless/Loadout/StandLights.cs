using System.Collections.Generic;
using Common.Characters;
using Lightless.Items;
using PEAKLib.Items;

namespace Lightless.Loadout;

/// <summary>
/// Which of the stand's two lights a carried item is, and what the stand's rules say
/// about giving one to a character.
/// </summary>
internal static class StandLights
{
    /// <summary>
    /// Shared buffers reused by every call, so calls must not overlap.
    /// </summary>
    private static readonly List<CarriedItem> Scratch = [];
    private static readonly List<LightKind> Kinds = [];
    /// <summary>
    /// Null until Register, and KindOf reports no lanterns until then.
    /// </summary>
    private static ushort? _lanternId;

    public static void Register(ushort lanternId)
    {
        _lanternId = lanternId;
    }

    public static void Restore()
    {
        _lanternId = null;
        Scratch.Clear();
        Kinds.Clear();
    }

    /// Null for anything that is not one of the two lights.
    public static LightKind? KindOf(Item item)
    {
        if (Flashlight.Is(item))
        {
            return LightKind.Flashlight;
        }

        if (_lanternId.HasValue && item.itemID == _lanternId.Value)
        {
            return LightKind.Lantern;
        }

        return null;
    }

    /// What this body's loadout should contain once the stand has its say.
    /// <paramref name="toRemove"/> is filled with any carried light of the other kind.
    public static StandVerdict Evaluate(Character character, LightKind offered, ushort offeredItemId,
        List<CarriedItem> toRemove = null)
    {
        // Cleared first, so a caller never sees entries from an earlier body, even on an early
        // return.
        toRemove?.Clear();

        if (character == null || character.player == null)
        {
            // A body with no player is never given anything.
            return StandVerdict.HandsFull;
        }

        // A fresh read per body, so a second body is never judged against the first one's pass.
        CharacterSlots.Collect(character, SlotScope.Carried, Scratch);

        Kinds.Clear();
        foreach (CarriedItem carried in Scratch)
        {
            if (carried.Slot == null)
            {
                continue;
            }

            LightKind? kind = KindOf(carried.Item);
            if (kind == null)
            {
                continue;
            }

            Kinds.Add(kind.Value);
            // The other kind is queued whatever the verdict. This includes AlreadyCarried, when
            // both kinds are carried.
            if (kind.Value != offered)
            {
                toRemove?.Add(carried);
            }
        }

        // Emptied so the shared buffer holds no items between calls.
        Scratch.Clear();
        return StandRules.Decide(offered, Kinds, character.player.HasEmptySlot(offeredItemId));
    }

    /// Whether a flare gun can be given alongside either light.
    public static StandVerdict EvaluateFlareGun(Character character, ushort gunItemId)
    {
        if (character == null || character.player == null)
        {
            return StandVerdict.HandsFull;
        }

        // Any carried flare gun counts, in whatever carried slot.
        bool carried = CharacterSlots.Any(character, SlotScope.Carried,
            item => FlareGunItem.Is(item.Item));

        return StandRules.DecideExtra(carried, character.player.HasEmptySlot(gunItemId));
    }

    /// <summary>
    /// Anything that is not a flashlight is named "Lantern".
    /// </summary>
    public static string NameOf(LightKind kind) => kind == LightKind.Flashlight ? "Flashlight" : "Lantern";

    /// Empties each item's slot, and holsters or destroys it if it was being held.
    public static void Remove(Character character, List<CarriedItem> items)
    {
        foreach (CarriedItem carried in items)
        {
            ItemSlot slot = carried.Slot;
            if (slot == null)
            {
                continue;
            }

            character.player.EmptySlot(Zorro.Core.Optionable<byte>.Some(slot.itemSlotID), true);

            // An item not in hand needs only its slot emptied.
            if (!carried.IsSelected)
            {
                continue;
            }

            if (carried.Kind == SlotKind.HandOnly)
            {
                // The held item lives only in the hand, so it is destroyed for everyone.
                character.photonView.RPC("DestroyHeldItemRpc", Photon.Pun.RpcTarget.All);
            }
            else
            {
                // Holster, so the emptied slot is not equipped again.
                character.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);
            }
        }

        // Weight is recalculated once, after every item is gone.
        character.refs.afflictions.UpdateWeight();
    }
}
