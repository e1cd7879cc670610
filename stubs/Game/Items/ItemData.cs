// Stand-in for the game: per-item instance data (entries keyed by DataEntryKey) and its registry.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum DataEntryKey { Fuel, Lit, FlareActive, UseRemainingPercentage, ItemUses, LuggageCount, BreakFillAmount, Color, BackpackData }

public abstract class DataEntry
{
}

public class FloatItemData : DataEntry
{
    public float Value;
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public class BoolItemData : DataEntry
{
    public bool Value;
    public override string ToString() => Value.ToString();
}

public class IntItemData : DataEntry
{
    public int Value;
    public override string ToString() => Value.ToString();
}

public class ColorItemData : DataEntry
{
    public Color Value = Color.white;
    public override string ToString() => Value.ToString();
}

// -1 means no count is kept.
public class OptionableIntItemData : DataEntry
{
    public int Value = -1;
    public override string ToString() => Value.ToString();
}

public class BackpackData : DataEntry
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2), new ItemSlot(3) };
}

public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntry> data = new Dictionary<DataEntryKey, DataEntry>();

    public ItemInstanceData(Guid guid) => this.guid = guid;

    public bool HasData(DataEntryKey key) => data.ContainsKey(key);

    public bool TryGetDataEntry<T>(DataEntryKey key, out T entry) where T : DataEntry
    {
        if (data.TryGetValue(key, out var found) && found is T typed)
        {
            entry = typed;
            return true;
        }
        entry = null;
        return false;
    }

    public T RegisterEntry<T>(DataEntryKey key, T entry) where T : DataEntry
    {
        data[key] = entry;
        return entry;
    }

    public override string ToString()
    {
        var parts = new List<string>();
        foreach (var pair in data) parts.Add(pair.Key + "=" + pair.Value);
        return guid + " {" + string.Join(", ", parts) + "}";
    }
}

public static class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> Instances = new Dictionary<Guid, ItemInstanceData>();

    static ItemInstanceDataHandler() => Engine.AfterReset += Instances.Clear;

    public static void AddInstanceData(ItemInstanceData data)
    {
        if (data != null) Instances[data.guid] = data;
    }
}
