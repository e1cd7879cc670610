// Stand-in for PEAKLib: mod definitions, the network prefab registry and item registration.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace PEAKLib.Core
{
    public sealed class ModDefinition
    {
        private static readonly Dictionary<string, ModDefinition> Mods = new Dictionary<string, ModDefinition>(StringComparer.Ordinal);

        private ModDefinition(string id, string name, Version version)
        {
            Id = id;
            Name = name;
            Version = version;
        }

        public string Id { get; }
        public string Name { get; }
        public Version Version { get; }

        // One definition per plugin GUID.
        public static ModDefinition GetOrCreate(BepInPlugin plugin)
        {
            if (plugin == null) throw new ArgumentNullException(nameof(plugin));
            if (!Mods.TryGetValue(plugin.GUID, out var mod))
                Mods[plugin.GUID] = mod = new ModDefinition(plugin.GUID, plugin.Name, plugin.Version);
            return mod;
        }

        public override string ToString() => Id;
    }

    // Prefabs by network path; destroyed prefabs are forgotten.
    public static class NetworkPrefabManager
    {
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        public static void RegisterNetworkPrefab(string path, GameObject prefab)
        {
            if (string.IsNullOrEmpty(path) || prefab == null) throw new ArgumentException("A network prefab needs a path and a prefab.");
            Prefabs[path] = prefab;
        }

        public static bool TryGetNetworkPrefab(string path, out GameObject prefab)
        {
            Prune();
            return Prefabs.TryGetValue(path ?? "", out prefab);
        }

        private static void Prune()
        {
            var gone = new List<string>();
            foreach (var pair in Prefabs)
                if (pair.Value == null) gone.Add(pair.Key);
            foreach (var path in gone) Prefabs.Remove(path);
        }
    }
}

namespace PEAKLib.Items
{
    using PEAKLib.Core;

    public class ItemContent
    {
        public const string ItemFolder = "0_Items/";

        public ItemContent(Item item) => Item = item ?? throw new ArgumentNullException(nameof(item));

        public Item Item { get; }

        public ModDefinition Mod { get; private set; }

        // Gives the item an id of its own and makes it found by name in the ItemDatabase, by
        // Resources under "0_Items/<name>" and as the network prefab "0_Items/<mod id>:<name>".
        public ItemContent Register(ModDefinition mod)
        {
            if (mod == null) throw new ArgumentNullException(nameof(mod));
            Mod = mod;
            var go = Item.gameObject;
            var name = go.name;
            var id = ItemDatabase.NextFreeID();
            if (id == Item.itemID) id++;
            Item.itemID = id;
            ItemDatabase.Add(Item);
            Resources.Register(ItemFolder + name, go);
            NetworkPrefabManager.RegisterNetworkPrefab(ItemFolder + mod.Id + ":" + name, go);
            return this;
        }
    }
}
