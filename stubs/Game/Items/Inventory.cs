// Stand-in for the game: inventory slots, the inventory sync payload and the item database (prefabs by name and id).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Zorro.Core.Serizalization;

[Serializable]
public class ItemSlot
{
    public Item prefab;
    public ItemInstanceData data;
    public byte itemSlotID;

    public ItemSlot() { }

    public ItemSlot(byte slotID) => itemSlotID = slotID;

    public bool IsEmpty() => prefab == null;

    public override string ToString() => "slot " + itemSlotID + ": " + (IsEmpty() ? "empty" : prefab.gameObject.name);
}

[Serializable]
public class BackpackSlot : ItemSlot
{
    public enum BackpackType { Backpack, Fannypack }

    public BackpackSlot() { }

    public BackpackSlot(byte slotID) : base(slotID) { }
}

// Written as: slot count, then per slot (pockets, backpack, hand-only) its item id (0 when empty) and its data (guid and entries) as text.
public class InventorySyncData : IBinarySerializable
{
    public ItemSlot[] slots;
    public BackpackSlot backpackSlot;
    public ItemSlot tempFullSlot;

    public InventorySyncData(ItemSlot[] slots, BackpackSlot backpackSlot, ItemSlot tempFullSlot)
    {
        this.slots = slots ?? Array.Empty<ItemSlot>();
        this.backpackSlot = backpackSlot;
        this.tempFullSlot = tempFullSlot;
    }

    public void Serialize(BinaryWriter writer)
    {
        var all = new List<ItemSlot>(slots) { backpackSlot, tempFullSlot };
        writer.Write(all.Count);
        foreach (var slot in all)
        {
            bool full = slot != null && !slot.IsEmpty();
            writer.Write(full ? slot.prefab.itemID : (ushort)0);
            writer.Write(full && slot.data != null ? slot.data.ToString() : "");
        }
    }
}

public static class ItemDatabase
{
    private static readonly List<Item> Items = new List<Item>();

    // Stand-in only: every registered prefab that still exists.
    public static IReadOnlyList<Item> All
    {
        get
        {
            Prune();
            return Items;
        }
    }

    // Stand-in only: registers a prefab under its GameObject name (replacing one of the same name).
    public static void Add(Item prefab)
    {
        Prune();
        if (prefab == null) return;
        Items.RemoveAll(i => ReferenceEquals(i, prefab) || i.gameObject.name == prefab.gameObject.name);
        Items.Add(prefab);
    }

    // Stand-in only: an id no registered prefab uses.
    public static ushort NextFreeID()
    {
        Prune();
        ushort max = 0;
        foreach (var item in Items)
            if (item.itemID > max) max = item.itemID;
        return (ushort)(max + 1);
    }

    public static bool TryGetItem(string prefabName, out Item item)
    {
        Prune();
        foreach (var candidate in Items)
            if (candidate.gameObject.name == prefabName)
            {
                item = candidate;
                return true;
            }
        item = null;
        return false;
    }

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        Prune();
        foreach (var candidate in Items)
            if (candidate.itemID == itemID)
            {
                item = candidate;
                return true;
            }
        item = null;
        return false;
    }

    private static void Prune() => Items.RemoveAll(i => i == null);
}
