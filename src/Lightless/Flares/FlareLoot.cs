/*
 * Reweights the flare gun and flare entries in the game's spawn pools. Tick compares the current
 * settings and gun id with the last applied tuple. On any change it nulls
 * LootData.AllSpawnWeightData so the game fills the pools again. AfterPopulate then scales those
 * freshly filled weights, so scaling starts from the game's own numbers each time. Restore clears
 * the pools only if a tuple was applied.
 */
using System.Collections.Generic;

namespace Lightless.Flares
{
    /// <summary>Dials the flare gun and flare weights in each spawn pool against the level-load clone.</summary>
    internal static class FlareLoot
    {
        private const string FlarePrefabName = "Flare";

        /// <summary>
        /// Null until the first Tick, so that Tick always clears the pools once.
        /// </summary>
        private static (bool Gun, float GunScale, float FlareScale, ushort? GunId)? _applied;

        public static void Tick()
        {
            var settings = Plugin.Settings;
            var wanted = (settings.FlareGunEnabled.Value, settings.FlareGunLootScale.Value, settings.FlareGunFlareLootScale.Value,
                Items.FlareGunItem.ItemId);

            if (_applied is { } applied && applied == wanted) return;

            _applied = wanted;
            LootData.AllSpawnWeightData = null;
        }

        public static void Restore()
        {
            if (_applied != null) LootData.AllSpawnWeightData = null;
            _applied = null;
        }

        /// <summary>Runs once the game fills the cleared pools, before they reach the scene.</summary>
        public static void AfterPopulate()
        {
            if (LootData.AllSpawnWeightData is not { } pools) return;

            var settings = Plugin.Settings;
            var gunOn = settings.FlareGunEnabled.Value;

            if (Items.FlareGunItem.ItemId is { } gunId)
            {
                // With the gun off its scale is 0. ScaledWeight turns that into removal from every
                // pool, and flare weights are then left as the game set them.
                Scale(pools, gunId, gunOn ? settings.FlareGunLootScale.Value : 0f);
            }

            if (gunOn && ItemDatabase.TryGetItem(FlarePrefabName, out var flare))
            {
                Scale(pools, flare.itemID, settings.FlareGunFlareLootScale.Value);
            }
        }

        private static void Scale(Dictionary<SpawnPool, Dictionary<ushort, int>> pools, ushort id, float scale)
        {
            foreach (var weights in pools.Values)
            {
                if (!weights.TryGetValue(id, out var weight)) continue;

                var scaled = FlareGunRules.ScaledWeight(weight, scale);
                if (scaled > 0) weights[id] = scaled;
                else weights.Remove(id);
            }
        }
    }
}
