using Common.Characters;
using Lightless.Flares;
using Lightless.Items;
using UnityEngine;
using Zorro.Core;

namespace Lightless.Loadout;

/// Flare Gun carry-over: when a fresh run starts and the player carries no
/// Flare Gun, bring theirs from the airport stand.
///
/// <see cref="StartingLight"/> runs first and spawns the light in the hand, so
/// the Flare Gun is requested once that light has arrived. The order is fixed:
/// waking up before the delivery finished would spawn the Flare Gun into the
/// hand the light was spawned into, which the game turns into a second, separate
/// item; and granting both at the first frame, before either item is registered
/// on every peer, left the host without the Flare Gun. Once granted, the
/// previously selected hand item is selected again so the light stays in hand.
///
/// Requested once; a host without this mod cannot spawn it, and the player then
/// reaches the beach exactly as before.
internal static class StartingFlareGun
{
    /// <summary>
    /// Used only when the starting light is off. With it on, waiting for the light and the refill
    /// takes the place of this settle wait.
    /// </summary>
    private const float SettleSeconds = 2f;
    /// <summary>
    /// Compared against lastEquippedSlotTime in scaled Time.time, unlike the other waits, which use
    /// unscaled time.
    /// </summary>
    private const float HeldSeconds = 1f;
    private const float LightSeconds = 20f;
    private const float ArrivalSeconds = 8f;
    private const float EquipSeconds = 2f;

    private static Character? _character;
    private static bool _wokeOnBeach;
    private static bool _revived;
    private static Phase _phase;
    private static Optionable<byte> _restoreSlot;
    private static byte _gunSlot;

    /// When the player was first seen awake and standing, for the settle wait.
    private static float _readySince = -1f;
    /// <summary>
    /// One timer shared by each phase: first the light-in-hand wait, then the arrival wait from the
    /// request, then the hand-switch wait from the arrival.
    /// </summary>
    private static float _since = -1f;

    private enum Phase
    {
        Waiting,
        Requested,
        Arrived,
        Done,
    }

    public static void Tick()
    {
        var character = Character.localCharacter;
        if (character == null)
        {
            _character = null;
            return;
        }

        // A different local character is a new life, so every per-life flag and the phase start
        // over.
        if (character != _character)
        {
            _character = character;
            Reset();
        }

        // Recorded before the Done and island checks, so a beach pass-out seen at any point of
        // this life counts as a run start.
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

    public static void OnRevived(Character character)
    {
        // The revive can arrive before Tick has seen this character. Resetting first keeps the
        // previous life's state out.
        if (character != _character)
        {
            _character = character;
            Reset();
        }

        _revived = true;
        // Ends the attempt at whatever phase it is in, so an already requested Flare Gun is no
        // longer watched for or switched away from.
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
        if (Plugin.Settings.GrantStartingLight.Value)
        {
            // The light goes in first: spawning both into a free hand at once
            // is what duplicated the Flare Gun on the host.
            if (StartingLight.GrantedThisLife == null || !StartingRefill.IsDone)
                return;
        }
        else if (!StartingLight.IsAwakeAndStanding(character))
        {
            // Losing the standing state restarts the settle wait from zero.
            _readySince = -1f;
            return;
        }
        else
        {
            if (_readySince < 0f) _readySince = Time.unscaledTime;
            if (Time.unscaledTime - _readySince < SettleSeconds)
                return;
        }

        var verdict = FlareCarryOverRules.DecideGrant(
            Plugin.Settings.FlareGunEnabled.Value,
            LightPick.FlareGunPicked,
            _revived,
            _wokeOnBeach,
            CarriesFlareGun(character),
            FlareGunItem.PrefabName != null,
            CharacterSlots.HasEmptyPocket(character.player));
        // Any verdict other than Grant ends this life's attempt, and it is never decided again.
        if (verdict != FlareCarryOverVerdict.Grant)
        {
            // NotPicked is a global answer: there is no choice to wait for.
            if (verdict == FlareCarryOverVerdict.NotPicked)
                _phase = Phase.Done;
            else
                Finish(Reason(verdict));
            return;
        }

        // A granted light must be in hand before the Flare Gun is requested,
        // waited on for up to LightSeconds.
        if (StartingLight.GrantedThisLife == true)
        {
            if (_since < 0f) _since = Time.unscaledTime;
            var lightHeld = character.data.currentItem != null &&
                            Refills.CarriedLights.KindOf(character.data.currentItem, out _) != null;
            // After LightSeconds without a light in hand, the request goes ahead anyway.
            if (!lightHeld && Time.unscaledTime - _since <= LightSeconds)
                return;
        }

        var inventory = character.refs.items;
        // This has no time limit. It is retried each frame until the last slot change is
        // HeldSeconds old and the player is not climbing.
        if (inventory.lastEquippedSlotTime + HeldSeconds > Time.time ||
            character.data.isClimbingAnything)
            return;

        // Taken before the spawn changes the selection, so the hand can be given back afterwards.
        _restoreSlot = inventory.currentSelectedSlot;
        // The Grant verdict had PrefabName != null among its inputs, and NotSpawnable covers the
        // null case.
        inventory.SpawnItemInHand(FlareGunItem.PrefabName!);
        _phase = Phase.Requested;
        _since = Time.unscaledTime;

        Plugin.Log.LogInfo("Starting flare gun: requested Flare Gun carried from the airport stand.");
    }

    private static void WaitForArrival(Character character)
    {
        var slot = FindFlareGunSlot(character);
        if (slot != null)
        {
            _gunSlot = slot.Value;
            // Asked for only once the gun is found, so no kit is requested when the gun never
            // arrives.
            Flares.FlareShots.RequestKit(character);
            _phase = Phase.Arrived;
            _since = Time.unscaledTime;
            // Slot ids are zero-based, so slot 0 is reported as pocket 1.
            Plugin.Log.LogInfo($"Starting flare gun: granted Flare Gun in pocket {slot.Value + 1}.");
        }
        else if (Time.unscaledTime - _since > ArrivalSeconds)
        {
            Plugin.Log.LogWarning("Starting flare gun: Flare Gun did not arrive " +
                                  "(a host without this mod cannot spawn it).");
            // Gives up without touching the hand. Nothing is requested again this life.
            _phase = Phase.Done;
        }
    }

    private static void WaitForHandSwitch(Character character)
    {
        var inventory = character.refs.items;
        var selected = inventory.currentSelectedSlot;

        // The arrived gun becoming the selected item is the cue that the spawn has finished
        // switching hands.
        if (selected.IsSome && selected.Value == _gunSlot)
        {
            // Restore the light only if it is still there (the player may have
            // spent it while the Flare Gun was being delivered).
            if (_restoreSlot.IsSome && _restoreSlot.Value != _gunSlot &&
                !character.player.GetItemSlot(_restoreSlot.Value).IsEmpty())
            {
                inventory.EquipSlot(_restoreSlot);
                Plugin.Log.LogInfo("Starting flare gun: previous item back in hand.");
            }

            _phase = Phase.Done;
        }
        else if (Time.unscaledTime - _since > EquipSeconds)
        {
            // If the gun never becomes the selected item within EquipSeconds, the hand is left as
            // it is.
            _phase = Phase.Done;
        }
    }

    private static void Finish(string reason)
    {
        _phase = Phase.Done;
        Plugin.Log.LogInfo($"Starting flare gun: skipped, {reason}.");
    }

    private static string Reason(FlareCarryOverVerdict verdict)
    {
        return verdict switch
        {
            FlareCarryOverVerdict.Disabled => "Flare Gun is off",
            FlareCarryOverVerdict.Revived => "this life follows a revive",
            FlareCarryOverVerdict.NotRunStart => "this life did not start the run",
            FlareCarryOverVerdict.AlreadyCarried => "the player already carries a Flare Gun",
            FlareCarryOverVerdict.NotSpawnable => "Flare Gun is not spawnable",
            FlareCarryOverVerdict.NoEmptyPocket => "every pocket is full",
            _ => "not picked",
        };
    }

    private static void Reset()
    {
        _wokeOnBeach = false;
        _revived = false;
        _phase = Phase.Waiting;
        _readySince = -1f;
        _since = -1f;
        _restoreSlot = Optionable<byte>.None;
        _gunSlot = 0;
    }

    private static bool CarriesFlareGun(Character character) =>
        CharacterSlots.Any(character, SlotScope.All,
            carried => FlareGunItem.Is(carried.Item));

    private static byte? FindFlareGunSlot(Character character)
    {
        // Only pockets are searched, matching the empty-pocket input to the grant. Returns null
        // when no pocket holds a Flare Gun.
        return CharacterSlots.TryFind(character, SlotScope.Pockets,
            carried => carried.Kind == SlotKind.Pocket &&
                       FlareGunItem.Is(carried.Item), out var found)
            ? found.Slot.itemSlotID
            : null;
    }
}
