using Common.Characters;
using Lightless.Items;
using UnityEngine;

namespace Lightless.Loadout;

/// Picks the light the player wakes up carrying, when they have none.
///
/// Once the player has stood awake for a moment, the chosen light is spawned
/// already in hand. A fuel item is asked for afterwards by
/// <see cref="StartingRefill"/>.
///
/// If a chosen light other than the Lantern has not arrived a few seconds after
/// the request, a Lantern is granted instead; nothing is ever removed.
internal static class StartingLight
{
    private const string LanternPrefabName = "Lantern";
    private const float SettleSeconds = 2f;

    /// How long after a request the chosen light is given to arrive before a
    /// Lantern is granted in its place.
    private const float DeliverySeconds = 6f;

    private static Character? _character;
    private static bool _resolved;
    private static float _readySince = -1f;
    private static float _checkDeliveryAt = -1f;

    /// Whether the light was granted this life. Null until the decision is
    /// made (StartingRefill waits for it to pick the fuel that matches).
    public static bool? GrantedThisLife { get; private set; }

    public static void Tick()
    {
        var character = Character.localCharacter;
        // Leaving the island or losing the character sets the decision back to undecided, so the
        // refill and Flare Gun steps wait again.
        if (character == null || !GameHandler.IsOnIslandAndInitialized)
        {
            _character = null;
            GrantedThisLife = null;
            return;
        }

        if (character != _character)
        {
            _character = character;
            Reset();
        }

        if (_resolved)
        {
            CheckDelivery(character);
            return;
        }

        // With the setting off the decision stays null, so StartingRefill never gets past its
        // first check.
        if (!Plugin.Settings.GrantStartingLight.Value)
            return;

        if (!IsAwakeAndStanding(character))
        {
            _readySince = -1f;
            return;
        }

        if (_readySince < 0f) _readySince = Time.unscaledTime;
        if (Time.unscaledTime - _readySince < SettleSeconds)
            return;

        // Set before the carry check, so the decision is made exactly once per life whatever the
        // outcome.
        _resolved = true;

        if (CarriesLight(character))
        {
            GrantedThisLife = false;
            Plugin.Log.LogInfo("Starting light: already carrying one.");
            return;
        }

        // A Lantern needs no delivery watch: it is itself the fallback.
        var prefabName = ChosenPrefabName();
        character.refs.items.SpawnItemInHand(prefabName);
        GrantedThisLife = true;
        Plugin.Log.LogInfo($"Starting light: granted {prefabName}.");
        if (prefabName != LanternPrefabName)
            _checkDeliveryAt = Time.unscaledTime + DeliverySeconds;
    }

    private static void CheckDelivery(Character character)
    {
        if (_checkDeliveryAt < 0f || Time.unscaledTime < _checkDeliveryAt)
            return;

        // Cleared first, so the Lantern fallback is tried at most once.
        _checkDeliveryAt = -1f;
        // Any carried light cancels the fallback, including one picked up in the meantime.
        if (character.player == null || CarriesLight(character))
            return;

        character.refs.items.SpawnItemInHand(LanternPrefabName);
        Plugin.Log.LogWarning("Starting light: the host did not deliver the chosen light, " +
                              "granted Lantern instead.");
    }

    private static string ChosenPrefabName()
    {
        if (LightPick.ForThisLife() != LightKind.Flashlight)
            return LanternPrefabName;

        return Flashlight.PrefabName ??
               LogFallback();

        static string LogFallback()
        {
            Plugin.Log.LogWarning("Starting light: the Flashlight is not registered, " +
                                  "granting a Lantern instead.");
            return LanternPrefabName;
        }
    }

    public static void Restore()
    {
        _character = null;
        Reset();
    }

    public static void OnRevived(Character character)
    {
        // Forwarded before the reset. A different character is reset by Tick when it first sees
        // it.
        StartingRefill.OnRevived(character);
        StartingFlareGun.OnRevived(character);
        if (character == _character)
            Reset();
    }

    private static void Reset()
    {
        _resolved = false;
        GrantedThisLife = null;
        _readySince = -1f;
        _checkDeliveryAt = -1f;
    }

    internal static bool IsAwakeAndStanding(Character character)
    {
        var data = character.data;
        // & binds tighter than &&, so the mix reads as one conjunction of all six conditions.
        return !LoadingScreenHandler.loading & data.fullyConscious &&
               data.passedOutOnTheBeach <= 0f & data.isGrounded &&
               !character.warping && character.player != null;
    }

    private static bool CarriesLight(Character character) =>
        CharacterSlots.Any(character, SlotScope.All,
            carried => carried.Item.GetComponent<Lantern>() != null);
}
