using UnityEngine;
using Zorro.Core;

namespace Lightless.Fear;

/// <summary>
/// Drives the local fear meter: settings, activation, the stalker feeding the meter its extra
/// dread, and the panic moment itself. The maths is <see cref="FearMeter"/>.
/// </summary>
internal static class FearDriver
{
    public static FearMeter Meter { get; } = new();

    public static bool Active { get; private set; }

    /// <summary>Set by other effects to hold fear off while they own the screen.</summary>
    public static bool Suppressed { get; set; }

    public static void Tick()
    {
        var settings = Plugin.Settings;
        var character = Character.localCharacter;

        // While off or suppressed the meter is reset every tick, so it starts from calm when
        // turned back on.
        if (!FearOn(settings) || !settings.DarknessEnabled.Value)
        {
            Active = false;
            Reset("turned off");
            return;
        }
        // A different local character never inherits the previous one's fear.
        if (character != _character)
        {
            _character = character;
            Reset("new character");
        }

        Active = character != null && CanBeAfraid(character);
        if (!Active)
            return;

        var previousTier = Meter.Tier;
        // Step returns true only on the tick the panic fires. The hunt is told about that same
        // panic.
        bool panicked = Meter.Step(
            Time.deltaTime,
            Lighting.LitQuery.LightLevel(character),
            Tuning(settings, NearStalkerRate(character, settings)),
            settings.DebugForceFear.Value);

        if (panicked)
        {
            FearPanic.Trigger(character);
            Stalker.Hunt.OnLocalPanic();
        }
        // Logged only on a tier change, not every tick.
        if (Meter.Tier != previousTier)
            Plugin.Log.LogInfo($"Fear: tier {previousTier} -> {Meter.Tier} ({Meter.Value:0.00})");
    }

    /// <summary>Panics outright, for the stalker stopping your heart.</summary>
    public static void ForcePanic(Character character)
    {
        if (character == null || !character.IsLocal)
            return;
        // The meter is pushed to panic only when fear is on, but the panic itself always triggers.
        if (FearOn(Plugin.Settings))
            Meter.ForcePanic(Tuning(Plugin.Settings));
        FearPanic.Trigger(character);
    }

    /// <summary>A one-off jolt on the meter, clamped by its own cap; climbs again in the dark.</summary>
    public static void Raise(float amount)
    {
        // Jolts while inactive are dropped rather than stored for later.
        if (!Active)
            return;
        var previousTier = Meter.Tier;
        Meter.Raise(amount, Tuning(Plugin.Settings));
        Plugin.Log.LogInfo(
            $"Fear: jolt +{amount:0.00} -> {Meter.Value:0.00} ({previousTier} -> {Meter.Tier})");
    }

    /// <summary>Revival puts the meter back to calm: a clean slate for the new life.</summary>
    public static void OnRevived(Character character)
    {
        if (character == _character)
            Reset("revived");
    }

    public static void Restore()
    {
        Suppressed = false;
        Active = false;
        _character = null;
        Meter.Reset();
    }

    private static bool FearOn(Settings settings) => settings.FearEnabled.Value && !Suppressed;

    private static Character? _character;

    private static void Reset(string reason)
    {
        if (Meter.Value > 0f || Meter.Tier != FearTier.Calm)
            Plugin.Log.LogInfo($"Fear: reset ({reason})");
        Meter.Reset();
    }

    /// <summary>
    /// Fear only climbs while conscious and playing on the island: not while loading, passed out,
    /// a ghost, spectating, or paused in an offline game.
    /// </summary>
    private static bool CanBeAfraid(Character character)
    {
        var data = character.data;
        return GameHandler.IsOnIsland
            && !LoadingScreenHandler.loading
            && data.fullyConscious
            && data.passedOutOnTheBeach <= 0f
            && !character.IsGhost
            && !IsSpectating()
            && (!Photon.Pun.PhotonNetwork.OfflineMode || !GUIManager.InPauseMenu);
    }

    private static bool IsSpectating()
    {
        var movement = Singleton<MainCameraMovement>.Instance;
        return movement != null && movement.isSpectating;
    }

    /// <summary>
    /// How much faster fear climbs for being within the stalker's radius, in darkness or light:
    /// the floor multiplier at the edge of the radius, the full multiplier up close.
    /// </summary>
    private static float NearStalkerRate(Character character, Settings settings)
    {
        var stalker = Stalker.StalkerBrain.Body;
        float radius = settings.StalkerNearFearRadius.Value;
        if (stalker == null || radius <= 0f || !Stalker.StalkerBrain.IsOut)
            return 1f;

        float distance = Vector3.Distance(character.Center, stalker.Center);
        if (distance > radius)
            return 1f;

        // Kept at 1 or more, so the stalker never slows the climb.
        float multiplier = Mathf.Max(1f, settings.StalkerNearFearMultiplier.Value);

        // A creature on top of you must outweigh the light you are standing in.
        const float FloorMultiplier = 3f;
        // The floor never exceeds the multiplier. E.g. radius 10, multiplier 6: 3 at 10 m, 4.5 at
        // 6 m, 6 within 2 m.
        float floor = Mathf.Min(FloorMultiplier, multiplier);
        return Mathf.Lerp(floor, multiplier,
            Mathf.InverseLerp(radius, 2f, distance));
    }

    private static FearTuning Tuning(Settings settings, float darkRate = 1f) => new(
        settings.FearSecondsToMax.Value / Mathf.Max(1f, darkRate),
        settings.FearSecondsToClear.Value,
        settings.FearUneasyAt.Value,
        settings.FearAfraidAt.Value,
        settings.FearPanicCooldown.Value,
        settings.FearPanicFallback.Value,
        settings.FearPanicReaction.Value != PanicReaction.None);
}
