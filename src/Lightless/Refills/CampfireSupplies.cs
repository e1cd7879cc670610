using System.Collections.Generic;
using Common.Characters;
using Common.Spawning;
using Lightless.Flares;
using Lightless.Items;
using Lightless.Loadout;
using Photon.Pun;

namespace Lightless.Refills;

/// <summary>
/// A campfire that is lit for the first time leaves the team supplies:
/// a battery or lamp oil for each player, a spare light on one roll and a flare on its own, or nothing,
/// each decided and enabled on its own.
/// Campfires already lit when this was switched on are left alone.
/// </summary>
internal static class CampfireSupplies
{
    const string Label = "Campfire supplies";
    const string LanternPrefabName = "Lantern";
    const string FlarePrefabName = "Flare";
    /// <summary>
    /// Passed to GroundSpawn.Ring together with the campfire's position.
    /// </summary>
    const float MinRadius = 2.2f;
    const float Spacing = 0.9f;

    /// <summary>
    /// Instance IDs of campfires that are already lit or already supplied. A campfire supplies at
    /// most once per stay on the island.
    /// </summary>
    static readonly HashSet<int> Handled = [];
    /// <summary>
    /// Campfires queued by OnLit. They are supplied on the next Tick, not inside the lighting call.
    /// </summary>
    static readonly List<Campfire> Pending = [];

    /// <summary>Runs when a campfire is lit. The master client decides and spawns, the others leave it to it.</summary>
    public static void OnLit(Campfire campfire, bool updateSegment)
    {
        // Only the master client spawns, and only for a lighting that updates the segment.
        if (!PhotonNetwork.IsMasterClient || !updateSegment || campfire == null)
        {
            return;
        }

        // Add fails for a campfire already seen. That covers a relight, and a campfire that Tick
        // found lit before this one was queued.
        if (!Handled.Add(campfire.GetInstanceID()))
        {
            return;
        }

        if (campfire.moraleBoostRadius <= 0f)
        {
            Plugin.Log.LogInfo($"Campfire supplies: skipped {campfire.name}, not an island campfire (Portable Stove).");

            return;
        }

        if (campfire.IsMiniRunEndingCampfire())
        {
            Plugin.Log.LogInfo($"Campfire supplies: skipped {campfire.name}, it ends the mini run.");

            return;
        }

        // Spawning waits for Tick.
        Pending.Add(campfire);
    }

    public static void Tick()
    {
        // Leaving the island forgets every campfire, so the next island's campfires start fresh.
        if (!GameHandler.IsOnIsland)
        {
            Handled.Clear();
            Pending.Clear();

            return;
        }

        // Any campfire lit without OnLit, for example before the mod was switched on, is marked
        // here so it never supplies.
        foreach (var campfire in Campfire.ALL_CAMPFIRES)
        {
            if (campfire != null && campfire.Lit)
            {
                Handled.Add(campfire.GetInstanceID());
            }
        }

        if (Pending.Count == 0)
        {
            return;
        }

        // Copied and cleared before spawning, so each queued campfire is supplied once and the
        // list is not changed while it is looped over.
        var waiting = Pending.ToArray();

        Pending.Clear();

        // A client that is no longer master drops its queue instead of spawning.
        if (!PhotonNetwork.IsMasterClient)
        {
            return;
        }

        foreach (var campfire in waiting)
        {
            if (campfire != null)
            {
                Supply(campfire);
            }
        }
    }

    public static void Restore()
    {
        Handled.Clear();
        Pending.Clear();
    }

    static void Supply(Campfire campfire)
    {
        var prefabNames = new List<string>();

        // The spare light's index in prefabNames. It is -1 when there is no spare or light
        // supplies are off.
        var spareIndex = Plugin.Settings.CampfireSuppliesEnabled.Value
            ? AddLightSupplies(campfire, prefabNames)
            : -1;

        var settings = Plugin.Settings;

        // The flare roll is independent of the light supplies.
        if (settings.FlareGunEnabled.Value
            && FlareGunRules.CampfireFlare(settings.FlareGunCampfireFlareChance.Value, UnityEngine.Random.value))
        {
            Plugin.Log.LogInfo($"Campfire supplies: {campfire.name} lit, leaving a Flare.");

            prefabNames.Add(FlarePrefabName);
        }

        if (prefabNames.Count == 0)
        {
            Plugin.Log.LogInfo($"Campfire supplies: {campfire.name} lit, nothing to leave.");

            return;
        }

        // spawned is read by the same index as prefabNames.
        var spawned = GroundSpawn.Ring(Plugin.Log, Label, campfire.transform.position, prefabNames, MinRadius, Spacing);

        if (spareIndex < 0)
        {
            return;
        }

        // If the spare failed to spawn, there is nothing to set. A spare that did spawn keeps the
        // fuel it spawned with unless it is set below.
        var item = spawned[spareIndex];

        if (item is null)
        {
            return;
        }

        var share = Plugin.Settings.CampfireSpareLightFuel.Value;

        CarriedLights.SetSpawnedFuelShare(item, share);

        Plugin.Log.LogInfo($"{Label}: spare {prefabNames[spareIndex]} set to {share:P0} fuel.");
    }

    /// <summary>
    /// Gives each living player the supply that serves their emptiest light; a player whose lights are all full, or who carries none, draws the roll.
    /// The extra light is whatever the settings roll for it.
    /// </summary>
    /// <returns>The position of the extra light's prefab in the list, or -1 when no extra light is left.</returns>
    static int AddLightSupplies(Campfire campfire, List<string> prefabNames)
    {
        // Parallel lists: the same index is the same player.
        var players = new List<IReadOnlyList<LightLevel>>();
        var names = new List<string>();

        foreach (var character in PlayerHandler.GetAllPlayerCharacters())
        {
            // Dead players, ghosts and characters without a player get nothing.
            if (character == null || character.data.dead || character.IsGhost || character.player == null)
            {
                continue;
            }

            players.Add(CarriedLights.LevelsOf(character, SlotScope.All));
            names.Add(character.characterName);
        }

        // One refill per player, in the same order as players.
        var refills = CampfireSupplyRules.RefillsFor(players, () => UnityEngine.Random.value);

        for (var p = 0; p < refills.Count; p++)
        {
            var refill = refills[p] == RefillKind.Batteries ? RefillItems.Batteries : RefillItems.LampOil;

            Plugin.Log.LogInfo($"Campfire supplies: {campfire.name} lit, {names[p]} carries {Describe(players[p])}, leaving {refill.DisplayName}.");

            var prefabName = refill.PrefabName;

            // Only this player goes without. prefabNames then has fewer entries than refills,
            // which is harmless because only the spare's index is used later.
            if (prefabName == null)
            {
                Plugin.Log.LogWarning($"Campfire supplies: {refill.DisplayName} is not spawnable, nothing left for {names[p]}.");

                continue;
            }

            prefabNames.Add(prefabName);
        }

        var spareIndex = -1;

        if (Plugin.Settings.CampfireSpareLight.Value)
        {
            var sparePrefabName = SparePrefabName();

            // The index is taken before the Add, so it points at the spare, which is always the
            // last entry.
            spareIndex = prefabNames.Count;

            prefabNames.Add(sparePrefabName);
        }

        return spareIndex;
    }

    /// <summary>A flashlight or a lantern as the roll decides; a lantern when the Flashlight is not registered to spawn.</summary>
    static string SparePrefabName()
    {
        // A roll below 0.5 is a lantern.
        var kind = CampfireSupplyRules.SpareLight(UnityEngine.Random.value);

        if (kind == LightKind.Flashlight)
        {
            var prefab = Items.Flashlight.PrefabName;

            if (prefab != null)
            {
                return prefab;
            }

            Plugin.Log.LogWarning("Campfire supplies: the Flashlight is not registered, the spare light is a Lantern.");
        }

        return LanternPrefabName;
    }

    static string Describe(IReadOnlyList<LightLevel> lights)
    {
        if (lights.Count == 0)
        {
            return "no light";
        }

        var parts = new string[lights.Count];

        for (var i = 0; i < lights.Count; i++)
        {
            parts[i] = $"{lights[i].Kind} {lights[i].Level.Share:P0}";
        }

        return string.Join(", ", parts);
    }
}
