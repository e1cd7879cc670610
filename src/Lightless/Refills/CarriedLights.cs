using System.Collections.Generic;
using Common.Characters;
using Lightless.Items;
using Lightless.Loadout;
using Lightless.Lighting;
using Photon.Pun;

namespace Lightless.Refills;

/// <summary>
/// Reads and writes the fuel of lights the body carries: the equipped one through the <see cref="Lantern"/> the game shows,
/// a backpack one through the instance data the game ships with it.
/// </summary>
internal static class CarriedLights
{
    /// <summary>
    /// A scratch list reused on every call. It is emptied after each use, so no item references
    /// stay behind. This makes Collect non-reentrant.
    /// </summary>
    static readonly List<CarriedItem> Items = [];

    public static void Restore() => Items.Clear();

    /// <summary>Fills <paramref name="into"/> with a snapshot of what the character carries, equipped and backpack.</summary>
    public static void Collect(Character character, SlotScope scope, List<CarriedLight> into)
    {
        // The caller's list holds only this snapshot.
        into.Clear();

        CharacterSlots.Collect(character, scope, Items);

        foreach (var carried in Items)
        {
            // Items that are not lights, and backpack lights with no instance data, are left out.
            if (Read(carried) is { } light)
            {
                into.Add(light);
            }
        }

        Items.Clear();
    }

    /// <summary>The light in a pocket, or nothing when that pocket holds anything else or nothing at all.</summary>
    public static CarriedLight? InPocket(Player player, int index)
    {
        var slot = CharacterSlots.Pocket(player, index);

        return slot == null ? null : Read(new CarriedItem(slot, SlotKind.Pocket));
    }

    /// <summary>The levels of the lights the character carries.</summary>
    public static List<LightLevel> LevelsOf(Character character, SlotScope scope)
    {
        var lights = new List<CarriedLight>();

        Collect(character, scope, lights);

        var levels = new List<LightLevel>(lights.Count);

        foreach (var light in lights)
        {
            levels.Add(light.Value);
        }

        return levels;
    }

    /// <summary>Which light kind an item is, an empty one included; lamp oil and batteries are neither.</summary>
    public static LightKind? KindOf(Item item, out Lantern lantern)
    {
        // The flashlight check comes first, so an item that passes both checks counts as a
        // flashlight.
        if (Lights.IsFlashlight(item, out lantern))
        {
            return LightKind.Flashlight;
        }

        if (Lights.IsEnclosedLantern(item, out lantern))
        {
            return LightKind.Lantern;
        }

        return null;
    }

    static CarriedLight? Read(CarriedItem carried)
    {
        if (KindOf(carried.Item, out var lantern) is not { } kind)
        {
            return null;
        }

        // startingFuel is the capacity: the seconds a full light lasts.
        var capacity = lantern.startingFuel;

        // An equipped light is read from the live Lantern. A backpack light is read from its
        // instance data, and without data it yields null.
        var fuel = carried.IsHeld
            ? lantern.fuel
            : carried.Data is { } data ? FuelIn(data, capacity) : (float?)null;

        if (fuel == null)
        {
            return null;
        }

        // Faerie lights are listed but never refillable.
        return new CarriedLight(carried, kind, lantern, new FuelLevel(fuel.Value, capacity), refillable: !Lights.IsFaerie(carried.Item));
    }

    /// <summary>The stored fuel, or the whole capacity for an item that has never run.</summary>
    public static float FuelIn(ItemInstanceData data, float capacity)
    {
        // A missing entry reads as full.
        return data.TryGetDataEntry<FloatItemData>(DataEntryKey.Fuel, out var fuel) ? fuel.Value : capacity;
    }

    /// <summary>
    /// Stores <paramref name="fuel"/> in instance data, and with it the remaining share and the use count the game shows for it.
    /// </summary>
    public static void WriteData(ItemInstanceData data, float fuel, float capacity, bool create)
    {
        if (!data.TryGetDataEntry<FloatItemData>(DataEntryKey.Fuel, out var stored))
        {
            // Without create, no entry is added. FuelIn already reads a missing entry as full.
            if (!create) return;

            stored = data.RegisterEntry(DataEntryKey.Fuel, new FloatItemData { Value = fuel });
        }

        stored.Value = fuel;

        if (data.TryGetDataEntry<FloatItemData>(DataEntryKey.UseRemainingPercentage, out var percentage))
        {
            // Zero capacity counts as full, as in FuelLevel.Share.
            percentage.Value = capacity > 0f ? UnityEngine.Mathf.Clamp01(fuel / capacity) : 1f;
        }

        if (data.TryGetDataEntry<OptionableIntItemData>(DataEntryKey.ItemUses, out var charges))
        {
            // Uses follow only whether any fuel is left, not how much.
            charges.Value = fuel > 0f ? -1 : 0;
        }
    }

    /// <summary>
    /// An equipped light: every place the game reads the level is updated in step.
    /// </summary>
    public static void WriteHeld(Lantern lantern, float fuel)
    {
        // Zero capacity counts as full. Example: fuel 150 of 600 gives 0.25.
        var percentage = lantern.startingFuel > 0f ? UnityEngine.Mathf.Clamp01(fuel / lantern.startingFuel) : 1f;

        lantern.fuel = fuel;
        lantern.item.GetData<FloatItemData>(DataEntryKey.Fuel).Value = fuel;
        lantern.item.SetUseRemainingPercentage(percentage);
    }

    /// <summary>
    /// A spare light spawned by the campfire carries the fuel share it is given; without this it spawns full.
    /// </summary>
    public static void SetSpawnedFuelShare(Item item, float share)
    {
        if (!item.TryGetComponent(out Lantern lantern))
        {
            return;
        }

        // Fresh instance data under a new GUID, registered here and then sent to every client,
        // this one included.
        var data = new ItemInstanceData(System.Guid.NewGuid());

        ItemInstanceDataHandler.AddInstanceData(data);

        // Example: startingFuel 600 and share 0.5 store 300. A share of 1.5 is clamped to 600.
        WriteData(data, CampfireSupplyRules.SpareFuel(lantern.startingFuel, share), lantern.startingFuel, create: true);

        item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, data);
    }
}
