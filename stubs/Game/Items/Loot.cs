// Stand-in for the game: loot data on item prefabs, rarities, spawn pools and the cached spawn weights.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum Rarity { Common, Uncommon, Rare, Disabled }

// One bit per pool; the stand-in does not name them.
[Flags]
public enum SpawnPool
{
    None = 0,
    Pool00 = 1 << 0, Pool01 = 1 << 1, Pool02 = 1 << 2, Pool03 = 1 << 3, Pool04 = 1 << 4, Pool05 = 1 << 5,
    Pool06 = 1 << 6, Pool07 = 1 << 7, Pool08 = 1 << 8, Pool09 = 1 << 9, Pool10 = 1 << 10, Pool11 = 1 << 11,
    Pool12 = 1 << 12, Pool13 = 1 << 13, Pool14 = 1 << 14, Pool15 = 1 << 15, Pool16 = 1 << 16, Pool17 = 1 << 17,
    Pool18 = 1 << 18, Pool19 = 1 << 19, Pool20 = 1 << 20, Pool21 = 1 << 21, Pool22 = 1 << 22, Pool23 = 1 << 23,
    Pool24 = 1 << 24, Pool25 = 1 << 25, Pool26 = 1 << 26, Pool27 = 1 << 27, Pool28 = 1 << 28, Pool29 = 1 << 29,
    Pool30 = 1 << 30,
}

public class LootData : MonoBehaviour
{
    [Serializable]
    public class RarityOverride
    {
        public SpawnPool spawnPool;
        public Rarity rarity;
    }

    // Per pool, item id to weight; null until populated (setting it to null asks for a refill).
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData { get; set; }

    static LootData() => Engine.AfterReset += () => AllSpawnWeightData = null;

    public Rarity Rarity = Rarity.Common;
    public SpawnPool spawnLocations;
    public List<RarityOverride> rarityOverrides = new List<RarityOverride>();
    public bool banInSolo;
    public bool excludeBasedOnCustomRunSetting;
    public Item useOtherItemForSpawningValidity;

    // Stand-in weights: Common 100, Uncommon 50, Rare 25, Disabled 0.
    public static int WeightOf(Rarity rarity)
    {
        switch (rarity)
        {
            case Rarity.Common: return 100;
            case Rarity.Uncommon: return 50;
            case Rarity.Rare: return 25;
            default: return 0;
        }
    }

    // Stand-in only: the weights, populated first when they are null (what a spawner does).
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> GetSpawnWeights()
    {
        if (AllSpawnWeightData == null) PopulateLootData();
        return AllSpawnWeightData;
    }

    // Rebuilds the weights from the LootData of every prefab in the ItemDatabase: each pool bit
    // of spawnLocations gets the item's weight (a pool's override rarity wins); weight 0 is left out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PopulateLootData()
    {
        var pools = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        foreach (var item in ItemDatabase.All)
        {
            if (!item.TryGetComponent(out LootData loot)) continue;
            for (int bit = 0; bit < 31; bit++)
            {
                var pool = (SpawnPool)(1 << bit);
                if ((loot.spawnLocations & pool) == 0) continue;
                var rarity = loot.Rarity;
                if (loot.rarityOverrides != null)
                    foreach (var o in loot.rarityOverrides)
                        if (o != null && o.spawnPool == pool) rarity = o.rarity;
                int weight = WeightOf(rarity);
                if (weight <= 0) continue;
                if (!pools.TryGetValue(pool, out var weights)) pools[pool] = weights = new Dictionary<ushort, int>();
                weights[item.itemID] = weight;
            }
        }
        AllSpawnWeightData = pools;
    }
}
