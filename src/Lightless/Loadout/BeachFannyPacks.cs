using UnityEngine;
using Common.Spawning;
using Zorro.Core;

namespace Lightless.Loadout {
	/// <summary>
	/// At the start of a run on the beach, lays one fanny pack per player beside the beach
	/// backpack.
	/// </summary>
	/// <remarks>
	/// Only the master client lays the packs, once per local character, after the local
	/// character has woken on the beach and the map's initial spawners have run. Nothing is
	/// laid when fanny packs already lie near the backpack.
	/// </remarks>
	internal static class BeachFannyPacks {
		private const string Label = "Beach fanny packs";
		private const string FannypackPrefabName = "Fannypack";

		private const float MinRadius = 1.2f;
		private const float Spacing = 0.8f;

		// Fanny packs within this distance of the backpack mean the run is already laid out.
		private const float AlreadyThereRadius = 5.0f;

		private static Character _character;
		private static bool _wokeOnBeach;
		private static bool _done;

		public static void Tick() {
			Character character = Character.localCharacter;
			// Leaving the island forgets the character, so arriving again starts fresh.
			if (character == null || !GameHandler.IsOnIsland) {
				_character = null;
				return;
			}
			// A different local character starts over and waits for its own wake on the beach.
			if (character != _character) {
				_character = character;
				_wokeOnBeach = false;
				_done = false;
			}
			// This latches. Once the character has been seen passed out on the beach, it counts as
			// woken.
			if (character.data.passedOutOnTheBeach > 0f) {
				_wokeOnBeach = true;
			}
			if (_done || !_wokeOnBeach || !GameHandler.IsOnIslandAndInitialized) {
				return;
			}
			if (!Photon.Pun.PhotonNetwork.IsMasterClient) {
				// A client that is not master settles for this character and never checks again,
				// even if it later becomes master.
				_done = true;
				return;
			}
			MapHandler map = Singleton<MapHandler>.Instance;
			// Nothing is settled yet, so this is retried every tick until the spawners have run.
			if (map == null || !map.hasSpawnedInitialSpawners) {
				return;
			}
			// This settles before the checks below, so a setting turned off, another segment or a
			// missing item is not retried for this character.
			_done = true;
			if (!Plugin.Settings.BeachFannyPacks.Value) {
				Plugin.Log.LogInfo($"{Label}: off.");
				return;
			}
			if (map.GetCurrentSegment() != Segment.Beach) {
				Plugin.Log.LogInfo($"{Label}: skipped, the run does not start on the beach.");
				return;
			}
			if (!ItemDatabase.TryGetItem(FannypackPrefabName, out _)) {
				Plugin.Log.LogWarning($"{Label}: no '{FannypackPrefabName}' item in the item database, nothing spawned.");
				return;
			}
			SingleItemSpawner spawner = FindBeachBackpackSpawner(character);
			if (spawner is null) {
				Plugin.Log.LogWarning($"{Label}: no beach backpack spawner found, nothing spawned.");
				return;
			}

			// Packs already lying by the backpack mean this run has been laid out.
			Vector3 center = spawner.transform.position;
			// The state resets whenever the local character changes, so this count is what stops a
			// second set from being laid.
			int already = CountFannyPacksNear(center);
			if (already > 0) {
				Plugin.Log.LogInfo($"{Label}: skipped, {already} already lie by the backpack.");
				return;
			}

			// The count is taken now, so players who join later get no pack.
			int playerCount = Photon.Pun.PhotonNetwork.PlayerList.Length;
			Plugin.Log.LogInfo($"{Label}: new run with {playerCount} player(s), laying out {playerCount} by {spawner.name}.");
			string[] prefabNames = new string[playerCount];
			System.Array.Fill(prefabNames, FannypackPrefabName);
			GroundSpawn.Ring(Plugin.Log, Label, center, prefabNames, MinRadius, Spacing);
		}

		public static void Restore() {
			// Clears all state so the next tick treats the local character as new.
			_character = null;
			_wokeOnBeach = false;
			_done = false;
		}

		/// <summary>
		/// The backpack spawner nearest the character's spawn point. When the character has
		/// no spawn point, the spawner nearest the character itself is used.
		/// </summary>
		private static SingleItemSpawner FindBeachBackpackSpawner(Character character) {
			Vector3 origin = character.data.spawnPoint != null ? character.data.spawnPoint.position : character.Center;
			SingleItemSpawner best = null;
			float bestDistance = float.MaxValue;
			// Inactive spawners count too. The name match is case-sensitive, and at equal distance
			// the first one found is kept.
			foreach (SingleItemSpawner spawner in Object.FindObjectsByType<SingleItemSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None)) {
				if (!spawner.name.Contains("Backpack")) {
					continue;
				}
				float distance = Vector3.Distance(origin, spawner.transform.position);
				if (distance < bestDistance) {
					best = spawner;
					bestDistance = distance;
				}
			}
			return best;
		}

		/// <summary>
		/// Counts the fanny packs within <see cref="AlreadyThereRadius"/> of the given point.
		/// </summary>
		private static int CountFannyPacksNear(Vector3 center) {
			int count = 0;
			// Unlike the spawner search, this overload finds only active packs.
			foreach (Backpack pack in Object.FindObjectsByType<Backpack>(FindObjectsSortMode.None)) {
				if (pack.backpackType == BackpackSlot.BackpackType.Fannypack && Vector3.Distance(center, pack.transform.position) <= AlreadyThereRadius) {
					count++;
				}
			}
			return count;
		}
	}
}
