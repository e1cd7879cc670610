using System;
using PEAKLib.Core;
using PEAKLib.Items;
using UnityEngine;

namespace Lightless.Items;

/// <summary>
/// Clones a vanilla item's prefab into an item of our own, with its own name and network
/// prefab, registered through PEAKLib.
/// </summary>
internal static class ItemCloner
{
	private const string ItemFolder = "0_Items/";

	// Null when the prefab cannot be loaded (yet).
	public static GameObject LoadVanilla(string prefabName)
	{
		// Loaded from Resources under the item folder; null when the name does not resolve.
		return Resources.Load<GameObject>(ItemFolder + prefabName);
	}

	/// <summary>
	/// Clones and registers one item, or reuses the template registered earlier in this game
	/// session. A null return means the source prefab could not be loaded yet (retry later).
	/// </summary>
	public static ClonedItem Register(string name, string sourcePrefabName, Action<Item> shape)
	{
		var prefab = LoadVanilla(sourcePrefabName);
		if (prefab == null || !prefab.TryGetComponent<Item>(out var source))
			return null;

		var mod = ModDefinition.GetOrCreate(BepInEx.MetadataHelper.GetMetadata(typeof(Plugin)));
		// The mod id prefix keeps the name apart from vanilla items and other mods; it is also the
		// network prefab key.
		var prefabName = mod.Id + ":" + name;

		// A network prefab registered earlier in this game session is reused, not registered again.
		if (NetworkPrefabManager.TryGetNetworkPrefab(ItemFolder + prefabName, out var reused)
			&& reused != null && reused.TryGetComponent<Item>(out var reusedItem))
		{
			Plugin.Log.LogInfo($"Item {prefabName}: reusing the template registered earlier in this game session.");
			// The source is the freshly loaded vanilla item, so ID comparisons still use its
			// current ID.
			return new ClonedItem(reusedItem, source);
		}

		// The clone lives under an inactive holder, so it does not wake up as a live item.
		var holder = new GameObject(mod.Name + " template holder (" + name + ")");
		holder.SetActive(false);
		// Kept across scene loads, so the template lives for the whole game session.
		UnityEngine.Object.DontDestroyOnLoad(holder);

		var template = UnityEngine.Object.Instantiate(prefab, holder.transform).GetComponent<Item>();
		// ClonedItem takes this name as the prefab name.
		template.gameObject.name = name;

		try
		{
			shape(template);
		}
		catch
		{
			// A template that failed to shape is destroyed with its holder and never registered;
			// the exception still reaches the caller.
			UnityEngine.Object.Destroy(holder);
			throw;
		}

		new ItemContent(template).Register(mod);

		Plugin.Log.LogInfo($"Item {template.gameObject.name}: template cloned from {sourcePrefabName} and registered with PEAKLib.");

		return new ClonedItem(template, source);
	}

	private static readonly int TintProperty = Shader.PropertyToID("_Tint");

	// Gives every mesh renderer copies of its materials with _Tint multiplied by the tint.
	public static void TintModel(Item template, Color tint)
	{
		foreach (var renderer in template.GetComponentsInChildren<Renderer>(true))
		{
			if (renderer is not (MeshRenderer or SkinnedMeshRenderer))
				continue;

			var materials = renderer.sharedMaterials;
			for (var i = 0; i < materials.Length; i++)
			{
				var source = materials[i];
				if (source == null) continue;

				// A copy per slot, so the vanilla prefab's shared materials keep their tint.
				var clone = new Material(source);
				if (clone.HasProperty(TintProperty))
				{
					var current = clone.GetColor(TintProperty);
					// Channel by channel, alpha kept: a tint of (0.5, 1, 1) on (1, 0.5, 0.5) gives
					// (0.5, 0.5, 0.5).
					clone.SetColor(TintProperty, new Color(current.r * tint.r, current.g * tint.g, current.b * tint.b, current.a));
				}

				materials[i] = clone;
			}

			// sharedMaterials hands back a copy of the array, so the edited array has to be
			// assigned back.
			renderer.sharedMaterials = materials;
		}
	}

	// The same text for every language, under the upper-cased key.
	public static void AddGameText(string key, string text)
	{
		var translations = new System.Collections.Generic.List<string>();
		// One entry for each value of the Language enum.
		foreach (var _ in (LocalizedText.Language[])Enum.GetValues(typeof(LocalizedText.Language)))
			translations.Add(text);

		// Replaces any entry already stored under that key.
		LocalizedText.mainTable[key.ToUpperInvariant()] = translations;
	}
}

/// <summary>A registered item: its template, the vanilla item it was cloned from, and its name.</summary>
internal sealed class ClonedItem
{
	private bool _inDatabase;

	public ClonedItem(Item template, Item source)
	{
		Template = template;
		Source = source;
		PrefabName = template.gameObject.name;
	}

	public Item Template { get; }
	public Item Source { get; }

	public string PrefabName { get; }

	// In the database once the template has an ID of its own.
	public bool InDatabase
	{
		get
		{
			// The clone starts with its source's ID; a different ID means the database has given
			// it one. This is latched and logged once.
			if (!_inDatabase && Template.itemID != Source.itemID)
			{
				_inDatabase = true;
				Plugin.Log.LogInfo($"Item {PrefabName}: in the ItemDatabase with id {Template.itemID}.");
			}

			return _inDatabase;
		}
	}

	/// <summary>
	/// Always false before the item is in the database, when the IDs still match the source's.
	/// </summary>
	public bool Is(Item item) => InDatabase && item.itemID == Template.itemID;
}
