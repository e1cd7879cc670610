using Common.Characters;
using Lightless.Items;
using UnityEngine;
using Zorro.Core;

namespace Lightless.Loadout;

/// Carries a usable fuel item to go with the light granted on the airport
/// stand: a Flashlight battery, or a Lantern's oil.
///
/// The fuel item is requested once the light has arrived in the hand, and once
/// its hand-equip cooldown is over and the character is not climbing. The fuel
/// is waited on up to ArrivalSeconds; a host without this mod cannot spawn it,
/// and the player simply starts as usual.
///
/// Runs begun by joining mid-run wake up off the beach, which marks the life as
/// non-starter, as does any revive.
///
/// Spawning replaces the selected hand item, leaving the fuel in hand. When the
/// fuel arrives the light is restored from its hand slot
/// (`currentSelectedSlot`).
internal static class StartingRefill
{
    private const float HeldSeconds = 1f;
    private const float LightSeconds = 20f;
    private const float ArrivalSeconds = 8f;
    /// <summary>
    /// Time after arrival for the fuel to become the selected item before the hand is left as it
    /// is.
    /// </summary>
    private const float EquipSeconds = 2f;

    private static Character? _character;
    private static bool _wokeOnBeach;
    private static bool _revived;
    private static Phase _phase;
    private static RefillItem? _refill;
    private static Optionable<byte> _lightSlot;
    private static byte _refillSlot;

    private static float _since = -1f;

    private enum Phase
    {
        Waiting,
        Requested,
        Arrived,
        Done,
    }

    /// <summary>
    /// StartingFlareGun waits on this when the starting light is on, so every path here has to end
    /// in Done for the Flare Gun to be requested.
    /// </summary>
    public static bool IsDone => _phase == Phase.Done;

    public static void Tick()
    {
        var character = Character.localCharacter;
        if (character == null)
        {
            _character = null;
            return;
        }

        if (character != _character)
        {
            _character = character;
            Reset();
        }

        // Recorded before the Done and island checks, so a beach pass-out at any point of this
        // life marks it as a run start.
        if (character.data.passedOutOnTheBeach > 0f)
            _wokeOnBeach = true;

        if (_phase == Phase.Done ||
            !GameHandler.IsOnIslandAndInitialized || character.player == null)
            return;

        switch (_phase)
        {
            case Phase.Waiting: Wait(character); break;
            case Phase.Requested: WaitForArrival(character); break;
            case Phase.Arrived: WaitForHandSwitch(character); break;
        }
    }

    /// Revived characters start off the beach like any run-join spawn.
    public static void OnRevived(Character character)
    {
        // The revive may come before Tick has seen this character. Resetting first keeps the
        // previous life's flags out.
        if (character != _character)
        {
            _character = character;
            Reset();
        }

        _revived = true;

        if (_phase != Phase.Done)
            Finish("this life follows a revive");
    }

    public static void Restore()
    {
        _character = null;
        Reset();
    }

    private static void Wait(Character character)
    {
        var grantedLight = StartingLight.GrantedThisLife;
        if (grantedLight == null)
            return; // decision not made yet (see StartingLight's settle wait)

        if (!Plugin.Settings.GrantStartingRefill.Value)
        {
            // Turned off by setting, so this ends without a skip log.
            _phase = Phase.Done;
            return;
        }

        // Revive is checked before the beach flag, so a revived life is reported as a revive even
        // if it also woke on the beach.
        if (_revived)
        {
            Finish("this life follows a revive");
            return;
        }

        if (!_wokeOnBeach)
        {
            Finish("this life did not start the run");
            return;
        }

        if (grantedLight == false)
        {
            Finish("the player already carried a light");
            return;
        }

        // The light-in-hand wait starts on the first frame past the checks above and is not
        // restarted while waiting.
        if (_since < 0f) _since = Time.unscaledTime;

        // The light goes first (StartingLight runs first), so wait here until
        // it is the carried item.
        var inventory = character.refs.items;
        var currentItem = character.data.currentItem;
        if (currentItem == null ||
            Refills.CarriedLights.KindOf(currentItem, out _) is not { } carriedKind)
        {
            // After LightSeconds with no light in hand, the refill is dropped for this life.
            if (Time.unscaledTime - _since > LightSeconds)
                Finish("no light arrived in the hand");
            return;
        }

        // This has no time limit. It is retried each frame until the last slot change is
        // HeldSeconds old and the player is not climbing.
        if (inventory.lastEquippedSlotTime + HeldSeconds > Time.time ||
            character.data.isClimbingAnything)
            return;

        // Any light kind other than the Flashlight gets lamp oil.
        var fuel = carriedKind == LightKind.Flashlight ? RefillItems.Batteries : RefillItems.LampOil;
        if (fuel.PrefabName == null)
        {
            Finish($"{fuel.DisplayName} is not spawnable");
            return;
        }

        // Skip when no pocket is free: the fuel is looked for in the pockets.
        if (!CharacterSlots.HasEmptyPocket(character.player))
        {
            Finish("every pocket is full");
            return;
        }

        _refill = fuel;
        // Taken before the spawn, since the fuel then takes the hand.
        _lightSlot = inventory.currentSelectedSlot;
        inventory.SpawnItemInHand(fuel.PrefabName);
        _phase = Phase.Requested;
        _since = Time.unscaledTime;

        Plugin.Log.LogInfo($"Starting refill: requested {fuel.DisplayName} for " +
                           $"{currentItem.UIData.itemName}.");
    }

    private static void WaitForArrival(Character character)
    {
        if (_refill != null && FindRefillSlot(character, _refill) is { } slot)
        {
            _refillSlot = slot;
            _phase = Phase.Arrived;
            _since = Time.unscaledTime;
            // Slot ids are zero-based, so slot 0 reads as pocket 1.
            Plugin.Log.LogInfo($"Starting refill: granted {_refill.DisplayName} " +
                               $"in pocket {slot + 1}.");
        }
        else if (Time.unscaledTime - _since > ArrivalSeconds)
        {
            var name = _refill?.DisplayName ?? "refill";
            Plugin.Log.LogWarning($"Starting refill: {name} did not arrive " +
                                  "(a host without this mod cannot spawn it).");
            _phase = Phase.Done;
        }
    }

    private static void WaitForHandSwitch(Character character)
    {
        var inventory = character.refs.items;
        var selected = inventory.currentSelectedSlot;

        // The fuel becoming the selected item marks the spawn's hand switch as finished.
        if (selected.IsSome && selected.Value == _refillSlot)
        {
            // Restore the light only if it is still there: the player may have
            // dropped it while the fuel was being delivered.
            if (_lightSlot.IsSome && !character.player.GetItemSlot(_lightSlot.Value).IsEmpty())
            {
                inventory.EquipSlot(_lightSlot);
                Plugin.Log.LogInfo("Starting refill: light back in hand.");
            }

            _phase = Phase.Done;
        }
        else if (Time.unscaledTime - _since > EquipSeconds)
        {
            _phase = Phase.Done; // restoring the hand is a courtesy, losing it is fine
        }
    }

    private static void Finish(string reason)
    {
        _phase = Phase.Done;
        Plugin.Log.LogInfo($"Starting refill: skipped, {reason}.");
    }

    private static void Reset()
    {
        _wokeOnBeach = false;
        _revived = false;
        _phase = Phase.Waiting;
        _since = -1f;
        _refill = null;
        _lightSlot = Optionable<byte>.None;
        _refillSlot = 0;
    }

    private static byte? FindRefillSlot(Character character, RefillItem refill)
    {
        // Only pockets are searched, matching the empty-pocket check before the request. Returns
        // null when none holds the fuel.
        return CharacterSlots.TryFind(character, SlotScope.Pockets,
            carried => carried.Kind == SlotKind.Pocket &&
                       refill.Is(carried.Item), out var found)
            ? found.Slot.itemSlotID
            : null;
    }
}
