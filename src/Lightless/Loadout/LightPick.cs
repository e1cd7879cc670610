using System.Collections.Generic;
using Common.Characters;
using Lightless.Items;

namespace Lightless.Loadout;

/// <summary>
/// Reads what the local player carries at departure and chooses what this run starts with.
///
/// The held item counts first, then the pockets in the order they are reported. The run is forgotten
/// once the player is back off the island and no loading screen is up.
/// </summary>
internal static class LightPick
{
    public static void CaptureAtDeparture()
    {
        var character = Character.localCharacter;
        // Without a local character nothing is picked and no Flare Gun is counted, so the run
        // falls back to the DefaultLight setting.
        var pick = character != null ? PickOf(character) : null;
        bool flareGun = character != null && CarriesFlareGun(character);
        // Begin also drops any earlier random draw, so each departure gets a fresh draw.
        Run.Begin(pick, flareGun);

        var extra = flareGun ? ", with Flare Gun" : "";
        if (pick is { } kind)
        {
            Plugin.Log.LogInfo($"Loadout: picked {kind}{extra}");
        }
        else
        {
            // Only for the log: Random is not resolved here but in ForThisLife, on the first life
            // that needs it.
            var fallback = Plugin.Settings.DefaultLight.Value;
            var how = fallback == LightChoice.Random
                ? "random"
                : $"{fallback} (DefaultLight)";
            Plugin.Log.LogInfo($"Loadout: nothing picked, will be {how}{extra}");
        }
    }

    /// <summary>Whether the Flare Gun was carried at this departure.</summary>
    public static bool FlareGunPicked => Run.FlareGun;

    /// <summary>Forgets the run once the player is off the island, so the pick arms for the next one.</summary>
    public static void Tick()
    {
        // Also waits for the loading screen, so the pick captured at departure is not dropped
        // before the island is reached.
        if (!GameHandler.IsOnIsland && !LoadingScreenHandler.loading)
        {
            Run.Clear();
        }
    }

    /// <summary>
    /// The light to give this life. Unlike the departure pick this does resolve <see cref="LightChoice.Random"/>:
    /// an even draw between the Lantern and, when it is registered, the Flashlight. The draw is kept for the
    /// rest of the run.
    /// </summary>
    public static LightKind ForThisLife()
    {
        // Range with int bounds excludes the upper one, so the draw is 0 or 1 with the Flashlight
        // and always 0 without it.
        var kind = Run.Resolve(
            Plugin.Settings.DefaultLight.Value,
            Flashlight.PrefabName != null,
            count => UnityEngine.Random.Range(0, count),
            out bool rolledNow);

        if (rolledNow)
        {
            Plugin.Log.LogInfo($"Loadout: randomly chose {kind} for this run");
        }
        return kind;
    }

    /// <summary>Disable-to-vanilla. The run is forgotten so enabling later does not act on an old climb.</summary>
    public static void Restore() => Run.Clear();

    /// <summary>
    /// The light in hand if there is one, otherwise the first light found among the pockets.
    /// </summary>
    private static LightKind? PickOf(Character character)
    {
        var pockets = new List<CarriedItem>(4);
        CharacterSlots.Collect(character, SlotScope.Pockets, pockets);

        LightKind? hand = null;
        // Non-lights stay in as null so the pocket order is kept; PickFrom skips them.
        var stowed = new List<LightKind?>(pockets.Count);
        foreach (var carried in pockets)
        {
            if (carried.IsHeld)
            {
                // A held item that is not a light leaves hand null, so the pockets still decide.
                hand = Classify(carried.Item);
            }
            else
            {
                stowed.Add(Classify(carried.Item));
            }
        }

        return RunLoadout.PickFrom(hand, stowed);
    }

    /// <summary>The Flare Gun check looks at everything carried, not only the pockets.</summary>
    private static bool CarriesFlareGun(Character character) =>
        CharacterSlots.Any(character, SlotScope.Carried, carried => FlareGunItem.Is(carried.Item));

    // The Flashlight is matched by the registered prefab's item id; anything with a Lantern or torch
    // component counts as a Lantern.
    private static LightKind? Classify(Item item)
    {
        if (item == null)
        {
            return null;
        }
        // Checked before the Lantern test, so a Flashlight that also had a Lantern or torch
        // component would count as a Flashlight.
        if (Flashlight.PrefabName is { } flashlight
            && ItemDatabase.TryGetItem(flashlight, out var prefab)
            && prefab.itemID == item.itemID)
        {
            return LightKind.Flashlight;
        }
        return item.GetComponent<Lantern>() != null || item.GetComponent<ItemTorch>() != null
            ? LightKind.Lantern
            : null;
    }

    private static readonly RunLoadout Run = new();
}
