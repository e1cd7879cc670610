using System.Collections.Generic;
using Common.Characters;
using Lightless.Items;
using Lightless.Loadout;
using UnityEngine;
using Zorro.Core;

namespace Lightless.Refills;

/// <summary>
/// Lamp oil and batteries: a held container is refused while no carried light of its kind can take it,
/// and fills the emptiest one when the cast finishes.
/// </summary>
internal static class RefillUse
{
    /// <summary>
    /// Scratch lists reused every frame. Carried and Levels share indices.
    /// </summary>
    static readonly List<CarriedLight> Carried = [];
    static readonly List<LightLevel> Levels = [];
    static Item? _held;
    static bool _blocked;

    /// <summary>Runs every frame for the local player's held item.</summary>
    public static void Tick()
    {
        var character = Character.localCharacter;
        var item = character != null ? character.data.currentItem : null;

        var refill = item == null ? null : RefillItems.Find(item);

        // A different item or a non-refill first undoes the block on the previous item.
        if (refill == null || item != _held)
        {
            Restore();
        }

        if (refill == null || character == null || item == null)
        {
            return;
        }

        // True on the first frame holding this item, because Restore has just cleared _held.
        var newlyHeld = item != _held;

        _held = item;

        // Checked every frame, because lights drain and move between slots while the refill is
        // held.
        var blocked = !TryPick(character, refill, out _);

        // Some(false) refuses use. None hands the decision back to the game.
        item.overrideUsability = blocked ? Optionable<bool>.Some(false) : Optionable<bool>.None;
        item.UIData.mainInteractPrompt = blocked ? refill.BlockedPromptKey : refill.UsePromptKey;

        // Prompts are rebuilt only on the first frame or when the block flips, not every frame.
        if (newlyHeld || blocked != _blocked)
        {
            _blocked = blocked;

            RefreshPrompts();
        }
    }

    /// <summary>
    /// Runs from the game's prompt refresh, after it has rebuilt the local player's prompts;
    /// keeps the main prompt of a refused refill shown.
    /// </summary>
    public static void AfterItemPromptsUpdated(GUIManager gui)
    {
        var character = Character.localCharacter;

        // Only while the local player is the one watched and still holds the same refused item.
        if (_blocked && _held != null && character != null
            && character == Character.observedCharacter && character.data.currentItem == _held
            && gui.itemPromptMain != null)
        {
            gui.itemPromptMain.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Runs when a refill's cast finishes: fills the emptiest light of its kind, or refuses when there is none.
    /// </summary>
    public static bool OnCastFinished(Item item)
    {
        var refill = RefillItems.Find(item);
        var character = item.holderCharacter;

        // Not a refill, or not held locally: the cast goes ahead untouched.
        if (refill == null || character == null || !character.IsLocal)
        {
            return true;
        }

        // Lights can change during the cast, so the pick is made again. False refuses, and the
        // item is blocked.
        if (!TryPick(character, refill, out var light))
        {
            item.overrideUsability = Optionable<bool>.Some(false);

            return false;
        }

        var before = light.Level;
        var after = new FuelLevel(RefillRules.AfterRefill(before), before.Capacity);

        // A one-off change, so it is reported straight away.
        light.SetFuel(after.Fuel, reportNow: true);

        Plugin.Log.LogInfo($"Refill: {refill.DisplayName} -> {light.Name} {Percent(before.Share)} -> {Percent(after.Share)}");

        return true;
    }

    /// <summary>Drops the blocked state so that leaving the item doesn't leave it refused.</summary>
    public static void Restore()
    {
        if (_held != null)
        {
            _held.overrideUsability = Optionable<bool>.None;

            // The block also swapped the prompt key, put it back.
            if (RefillItems.Find(_held) is { } refill)
            {
                _held.UIData.mainInteractPrompt = refill.UsePromptKey;
            }
        }

        Carried.Clear();
        Levels.Clear();

        // The prompts are refreshed after _blocked is cleared, so AfterItemPromptsUpdated stops
        // forcing the prompt on.
        var showedPrompt = _blocked;

        _held = null;
        _blocked = false;

        if (showedPrompt)
        {
            RefreshPrompts();
        }
    }

    static bool TryPick(Character character, RefillItem refill, out CarriedLight light)
    {
        CarriedLights.Collect(character, SlotScope.Carried, Carried);

        Levels.Clear();

        foreach (var carried in Carried)
        {
            Levels.Add(carried.Value);
        }

        // A container only fills lights of its own kind.
        var pick = RefillRules.PickEmptiest(Levels, refill.ForFlashlight ? LightKind.Flashlight : LightKind.Lantern);

        // light is default when nothing was picked, so callers must check the return value.
        light = pick < 0 ? default : Carried[pick];

        return pick >= 0;
    }

    static void RefreshPrompts()
    {
        if (GUIManager.instance != null)
        {
            GUIManager.instance.UpdateItemPrompts();
        }
    }

    static string Percent(float share) => $"{UnityEngine.Mathf.RoundToInt(share * 100f)}%";
}
