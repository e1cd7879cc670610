/*
 * Declares the mod's user-tunable options as BepInEx config entries and binds each one against a
 * ConfigFile in the constructor. Bind creates a key with its default and description, or returns
 * the value already saved under that section and key. Most numeric entries carry an
 * AcceptableValueRange, and BepInEx clamps values into it. The properties are get-only and
 * assigned only here, so every reader keeps the same ConfigEntry objects and reads their Value to
 * see edits made while the game runs. ConfigMigration runs last, once every property holds its
 * entry.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Lightless;

/// <summary>
/// One instance wraps one ConfigFile. Binding the same section and key again hands back the entry
/// already bound, so a second instance over the same file would see the same stored values.
/// </summary>
internal sealed class Settings
{
    /// <summary>
    /// Master switch of the Darkness section. By their descriptions, Airport, Fear, Flare,
    /// ItemGlow, Stalker, Fireflies, HazardGlow and MuteGameMusic only act while this is on, so
    /// turning it off turns them off too, whatever their own switches say.
    /// </summary>
    public ConfigEntry<bool> DarknessEnabled { get; }

    /// <summary>
    /// Scalar strengths of the night look. Each has a bounded range, while the Color entries
    /// between them have none.
    /// </summary>
    public ConfigEntry<float> MoonIntensity { get; }
    public ConfigEntry<Color> MoonColor { get; }
    public ConfigEntry<float> MoonPitch { get; }
    public ConfigEntry<float> MoonYaw { get; }
    public ConfigEntry<float> SkyBrightness { get; }
    public ConfigEntry<Color> SkyTopTint { get; }
    public ConfigEntry<Color> SkyMidTint { get; }
    public ConfigEntry<Color> SkyBottomTint { get; }
    public ConfigEntry<float> AmbientBrightness { get; }
    public ConfigEntry<Color> AmbientColor { get; }
    public ConfigEntry<float> BakedLightScale { get; }
    public ConfigEntry<float> RainBrightness { get; }
    public ConfigEntry<float> UnlitScoutBrightness { get; }
    public ConfigEntry<float> FireGlowIntensity { get; }
    public ConfigEntry<float> FireGlowRangeScale { get; }
    public ConfigEntry<bool> HideHeldLanternGlare { get; }
    public ConfigEntry<bool> MuteGameMusic { get; }

    /// <summary>
    /// Airport entries are bound under the "Airport" section, so their keys are "Enabled",
    /// "Brightness" and so on, without the property-name prefix.
    /// </summary>
    public ConfigEntry<bool> AirportEnabled { get; }
    public ConfigEntry<float> AirportBrightness { get; }
    public ConfigEntry<float> AirportLampIntensity { get; }
    public ConfigEntry<float> AirportDroneVolume { get; }

    /// <summary>
    /// The Fear group covers the fear level, its two tiers (Uneasy and Afraid), the effects that
    /// scale with it, and panics at maximum.
    /// </summary>
    public ConfigEntry<bool> FearEnabled { get; }
    public ConfigEntry<float> FearSecondsToMax { get; }
    public ConfigEntry<float> FearSecondsToClear { get; }
    public ConfigEntry<float> FearUneasyAt { get; }
    public ConfigEntry<float> FearAfraidAt { get; }
    public ConfigEntry<float> FearVignetteIntensity { get; }
    public ConfigEntry<float> FearDesaturation { get; }
    public ConfigEntry<float> FearHeartbeatVolume { get; }
    public ConfigEntry<float> FearHeartbeatMinBpm { get; }
    public ConfigEntry<float> FearHeartbeatMaxBpm { get; }
    public ConfigEntry<float> FearShakeStrength { get; }
    public ConfigEntry<float> FearShakeInterval { get; }
    public ConfigEntry<float> FearStaminaRegenMultiplier { get; }
    /// <summary>
    /// The enum type is nested in Fear. It is bound through the string-description overload, so no
    /// AcceptableValueRange applies to it.
    /// </summary>
    public ConfigEntry<Fear.PanicReaction> FearPanicReaction { get; }
    public ConfigEntry<float> FearPanicCooldown { get; }
    public ConfigEntry<float> FearPanicFallback { get; }
    public ConfigEntry<float> FearPanicStumbleSeconds { get; }
    public ConfigEntry<float> FearPanicStumbleForce { get; }
    public ConfigEntry<bool> FearShowMeter { get; }
    /// <summary>
    /// Float sentinel entry: -1 means off, and the range runs from -1 so that the sentinel is
    /// reachable.
    /// </summary>
    public ConfigEntry<float> DebugForceFear { get; }

    /// <summary>
    /// Light handed to players and lantern behaviour. All of these are bound under the "Loadout"
    /// section.
    /// </summary>
    public ConfigEntry<bool> GrantStartingLight { get; }
    public ConfigEntry<float> LanternFuelSeconds { get; }
    public ConfigEntry<bool> LanternStaysLitWhenStowed { get; }
    public ConfigEntry<float> StowedLanternReach { get; }
    public ConfigEntry<float> LanternRangeScale { get; }
    /// <summary>
    /// The enum type is nested in Loadout. Its default Random is rolled once per run, by its
    /// description.
    /// </summary>
    public ConfigEntry<Loadout.LightChoice> DefaultLight { get; }
    public ConfigEntry<float> FaerieLanternFuelScale { get; }

    /// <summary>
    /// Flare and FlareGun entries are declared together but bound under two sections, "Flare" and
    /// "FlareGun", each with its own "Enabled" and "Range" key.
    /// </summary>
    public ConfigEntry<bool> FlareEnabled { get; }
    public ConfigEntry<float> FlareBurnSeconds { get; }
    public ConfigEntry<float> FlareRange { get; }
    public ConfigEntry<float> FlareIntensity { get; }
    public ConfigEntry<bool> FlareGunEnabled { get; }
    public ConfigEntry<float> FlareGunRange { get; }
    public ConfigEntry<float> FlareGunLootScale { get; }
    public ConfigEntry<float> FlareGunFlareLootScale { get; }
    public ConfigEntry<float> FlareGunCampfireFlareChance { get; }

    /// <summary>
    /// These three are bound under the "ItemGlow" section. The two flags use the keys
    /// "RocketpackExhaust" and "DynamiteFuse", not their property names.
    /// </summary>
    public ConfigEntry<bool> RocketpackGlowEnabled { get; }
    public ConfigEntry<bool> DynamiteGlowEnabled { get; }
    public ConfigEntry<float> ItemGlowIntensity { get; }

    /// <summary>
    /// Placement of the airport light stand, as offsets in the check-in kiosk's own right, forward
    /// and up axes plus a turn about its facing.
    /// </summary>
    public ConfigEntry<bool> StandEnabled { get; }
    public ConfigEntry<float> StandRight { get; }
    public ConfigEntry<float> StandForward { get; }
    public ConfigEntry<float> StandUp { get; }
    public ConfigEntry<float> StandYaw { get; }

    /// <summary>
    /// Flashlight entries are bound under "Flashlight". Its fuel range starts at 10, so unlike
    /// LanternFuelSeconds it has no 0 value that keeps a vanilla setting.
    /// </summary>
    public ConfigEntry<float> FlashlightFuelSeconds { get; }
    public ConfigEntry<float> FlashlightRange { get; }
    public ConfigEntry<float> FlashlightThrow { get; }
    public ConfigEntry<float> FlashlightBeamWidth { get; }
    public ConfigEntry<float> FlashlightIntensity { get; }
    public ConfigEntry<float> FlashlightSpill { get; }
    public ConfigEntry<Color> FlashlightLightColor { get; }
    public ConfigEntry<float> FlashlightAimSmoothing { get; }

    /// <summary>
    /// Declared as one group, but bound under three sections: "Refills" for the rarities and
    /// campfire recharge, "CampfireSupplies" for the three supply entries, and "Beach" for
    /// BeachFannyPacks. The section strings in Bind decide where a key lives in the file.
    /// </summary>
    public ConfigEntry<Rarity> BatteriesRarity { get; }
    public ConfigEntry<Rarity> LampOilRarity { get; }
    public ConfigEntry<bool> CampfireRecharge { get; }
    public ConfigEntry<float> CampfireRechargeSeconds { get; }
    public ConfigEntry<bool> CampfireSuppliesEnabled { get; }
    public ConfigEntry<bool> CampfireSpareLight { get; }
    public ConfigEntry<float> CampfireSpareLightFuel { get; }
    public ConfigEntry<bool> BeachFannyPacks { get; }
    /// <summary>
    /// Declared among the refills, but bound under the "Loadout" section, next to
    /// GrantStartingLight.
    /// </summary>
    public ConfigEntry<bool> GrantStartingRefill { get; }

    /// <summary>
    /// Stalker entries. Many descriptions say the host's value counts, which means each client's
    /// local value of those keys is ignored in a shared run.
    /// </summary>
    public ConfigEntry<bool> StalkerEnabled { get; }
    public ConfigEntry<float> StalkerEncounterInterval { get; }
    public ConfigEntry<float> StalkerHuntedEncounterInterval { get; }
    public ConfigEntry<float> StalkerEncounterCooldown { get; }
    /// <summary>
    /// One of the two int-typed entry kinds here, besides the firefly counts. The range 1 to 5
    /// bounds how many tries one visit gets.
    /// </summary>
    public ConfigEntry<int> StalkerAttempts { get; }
    public ConfigEntry<float> StalkerRegroupMinSeconds { get; }
    public ConfigEntry<float> StalkerRegroupMaxSeconds { get; }
    public ConfigEntry<float> StalkerAppearMinDistance { get; }
    public ConfigEntry<float> StalkerAppearMaxDistance { get; }
    /// <summary>
    /// Stored as a float, although it counts panics. The hunt level share of one panic is 1 divided
    /// by this value, so the default 3 gives a third per panic.
    /// </summary>
    public ConfigEntry<float> StalkerPanicsToGrab { get; }
    public ConfigEntry<float> StalkerAloneDistance { get; }
    public ConfigEntry<float> StalkerAloneSecondsToGrab { get; }
    public ConfigEntry<float> StalkerCampfireSecondsToClear { get; }
    public ConfigEntry<float> StalkerBeamSecondsToRetreat { get; }
    public ConfigEntry<float> StalkerGrabInjury { get; }
    public ConfigEntry<float> StalkerCallVolume { get; }
    public ConfigEntry<float> StalkerCloseCallFear { get; }
    public ConfigEntry<float> StalkerNoticeFear { get; }
    public ConfigEntry<float> StalkerNoticeFearOthers { get; }
    public ConfigEntry<float> StalkerFlickerRadius { get; }
    public ConfigEntry<float> StalkerNearFearRadius { get; }
    public ConfigEntry<float> StalkerNearFearMultiplier { get; }
    public ConfigEntry<float> StalkerScareStrength { get; }
    public ConfigEntry<float> StalkerGrabChanceAtNoHunt { get; }
    public ConfigEntry<float> StalkerLitEncounterRate { get; }
    public ConfigEntry<float> StalkerSnuffSeconds { get; }
    public ConfigEntry<float> StalkerSnuffWarnSeconds { get; }
    public ConfigEntry<float> StalkerSnuffCooldown { get; }
    public ConfigEntry<float> StalkerStepVolume { get; }
    public ConfigEntry<float> StalkerFryDistance { get; }
    public ConfigEntry<float> StalkerFrySeconds { get; }
    public ConfigEntry<float> StalkerFryMaxSeconds { get; }
    public ConfigEntry<float> StalkerHerdDistance { get; }
    public ConfigEntry<float> StalkerCliffDropMetres { get; }
    public ConfigEntry<float> StalkerCliffReprieveGapScale { get; }
    public ConfigEntry<bool> StalkerHuntOnWalls { get; }
    public ConfigEntry<float> StalkerLurkClimbSpeed { get; }
    public ConfigEntry<float> StalkerClimbSpeed { get; }
    public ConfigEntry<bool> StalkerForm { get; }
    public ConfigEntry<float> StalkerFormTwitch { get; }

    /// <summary>
    /// Dread entries are local effects tied to the fear tiers. By their descriptions, all of them
    /// stop while Fear is off.
    /// </summary>
    public ConfigEntry<bool> DreadSoundsEnabled { get; }
    public ConfigEntry<float> DreadSoundVolume { get; }
    public ConfigEntry<float> DreadSoundInterval { get; }
    public ConfigEntry<bool> DreadStalkerStepsEnabled { get; }
    public ConfigEntry<bool> DreadEyesEnabled { get; }
    public ConfigEntry<float> DreadEyesInterval { get; }
    public ConfigEntry<float> DreadEyesMinDistance { get; }
    public ConfigEntry<float> DreadEyesMaxDistance { get; }
    public ConfigEntry<bool> DreadEyesOnWalls { get; }
    public ConfigEntry<bool> DreadFlickerEnabled { get; }
    public ConfigEntry<float> DreadFlickerBelowFuel { get; }
    public ConfigEntry<float> DreadFlickerDepth { get; }

    /// <summary>
    /// Firefly entries. The two counts are ints bounded to 0..8, and the rest are floats.
    /// </summary>
    public ConfigEntry<bool> FirefliesEnabled { get; }
    public ConfigEntry<int> FirefliesCountFar { get; }
    public ConfigEntry<int> FirefliesCountNear { get; }
    public ConfigEntry<float> FirefliesBrightness { get; }
    public ConfigEntry<float> FirefliesSize { get; }
    public ConfigEntry<float> FirefliesRiseScale { get; }
    public ConfigEntry<float> FirefliesFullAngle { get; }
    public ConfigEntry<float> FirefliesFadeAngle { get; }
    public ConfigEntry<float> FirefliesRange { get; }

    /// <summary>
    /// Glow of spore and poison clouds. The two hues are unbounded Colors, scaled by the one
    /// Brightness entry.
    /// </summary>
    public ConfigEntry<bool> HazardGlowEnabled { get; }
    public ConfigEntry<Color> HazardGlowSporeColor { get; }
    public ConfigEntry<Color> HazardGlowPoisonColor { get; }
    public ConfigEntry<float> HazardGlowBrightness { get; }

    public Settings(ConfigFile config)
    {
        // Bound with the string-description overload, so no value range applies. Keys are unique
        // per section, not globally, which is why "Enabled" can recur in Airport, Fear, Flare and
        // other sections without clashing.
        DarknessEnabled = config.Bind("Darkness", "Enabled", true, "Force permanent night on the island. The game clock keeps running; only the rendered light changes.");

        // The 0..1 range means a saved value such as 3 is clamped back to 1 by BepInEx. The
        // default 0.08 is under a tenth of the allowed maximum.
        MoonIntensity = config.Bind("Darkness", "MoonIntensity", 0.08f, new ConfigDescription("Strength of the moonlight.", new AcceptableValueRange<float>(0f, 1f)));
        // Color entries have no range check; the brightness multipliers and intensities elsewhere
        // in this group set how strong a hue ends up.
        MoonColor = config.Bind("Darkness", "MoonColor", new Color(0.55f, 0.65f, 1f), "Hue of the moonlight.");
        // The lower bound of 5 degrees keeps the moon above the horizon, and 90 puts the light
        // straight down.
        MoonPitch = config.Bind("Darkness", "MoonPitch", 50f, new ConfigDescription("Moon height above the horizon, in degrees.", new AcceptableValueRange<float>(5f, 90f)));
        // The range covers a full circle, so 0 and 360 give the same direction.
        MoonYaw = config.Bind("Darkness", "MoonYaw", 30f, new ConfigDescription("Compass direction the moonlight travels, in degrees.", new AcceptableValueRange<float>(0f, 360f)));
        // Scales the three sky tints below. With the defaults, the zenith tint (0.25, 0.25, 0.75)
        // times 0.04 gives roughly (0.01, 0.01, 0.03), a near-black blue.
        SkyBrightness = config.Bind("Darkness", "SkyBrightness", 0.04f, new ConfigDescription("Multiplier applied to the three sky tints.", new AcceptableValueRange<float>(0f, 1f)));
        SkyTopTint = config.Bind("Darkness", "SkyTopTint", new Color(0.25f, 0.25f, 0.75f), "Sky hue at the zenith.");
        SkyMidTint = config.Bind("Darkness", "SkyMidTint", new Color(0.375f, 0.375f, 1f), "Sky hue at mid height.");
        SkyBottomTint = config.Bind("Darkness", "SkyBottomTint", new Color(0.5f, 0.625f, 1f), "Sky hue at the horizon.");
        // Scales AmbientColor. With the defaults, 0.04 times (0.5, 0.625, 1) gives (0.02, 0.025,
        // 0.04).
        AmbientBrightness = config.Bind("Darkness", "AmbientBrightness", 0.04f, new ConfigDescription("Multiplier applied to the ambient colour.", new AcceptableValueRange<float>(0f, 1f)));
        AmbientColor = config.Bind("Darkness", "AmbientColor", new Color(0.5f, 0.625f, 1f), "Hue of the ambient light.");
        // The default 0 removes all of the island's baked lighting. Only a raised value lets any
        // of the vanilla bake through.
        BakedLightScale = config.Bind("Darkness", "BakedLightScale", 0f, new ConfigDescription("How much of the island's baked lighting stays (0 = none, 1 = vanilla).", new AcceptableValueRange<float>(0f, 1f)));
        // At 0 no streaks are drawn at all, and the game's own rain stays unseen under the night.
        RainBrightness = config.Bind("Darkness", "RainBrightness", 0.5f, new ConfigDescription("How bright the rain's streaks are in the dark (0 = no streaks, the game's own rain then stays invisible under the night). They are the mod's own faint unlit streaks, not light: they brighten nothing around them.", new AcceptableValueRange<float>(0f, 1f)));
        // 0 renders an unlit scout black, and 1 leaves them as in vanilla. The default 0.08 keeps
        // a faint outline.
        UnlitScoutBrightness = config.Bind("Darkness", "UnlitScoutBrightness", 0.08f, new ConfigDescription("How visible a scout standing in the dark is (0 = black, 1 = vanilla).", new AcceptableValueRange<float>(0f, 1f)));
        // The range reaches 50, and 0 switches the fire's light off while its safe zone still
        // counts.
        FireGlowIntensity = config.Bind("Darkness", "FireGlowIntensity", 12f, new ConfigDescription("Brightness of the light cast by lit campfires and other fire zones. 0 turns it off, and a fire then lights only its safe zone.", new AcceptableValueRange<float>(0f, 50f)));
        // Multiplies the fire's safe-zone radius. Example: for a radius r, the default 1.5 lights
        // out to 1.5r. At 0.5 the glow shrinks to 0.5r, but the lit area stays r, because a fire
        // never lights less than its safe zone.
        FireGlowRangeScale = config.Bind("Darkness", "FireGlowRangeScale", 1.5f, new ConfigDescription("Reach of that light, as a multiple of the fire's safe-zone radius. A scout standing in it counts as lit, so fear, shading and the stalker treat the visible firelight as light. A value below 1 only shrinks the light: a fire always lights at least its safe zone. Only fires that get this light; with FireGlowIntensity 0 a fire lights only its safe zone.", new AcceptableValueRange<float>(0.5f, 4f)));
        HideHeldLanternGlare = config.Bind("Darkness", "HideHeldLanternGlare", true, "Hide the glow sprite of the lantern you are holding, which otherwise washes the first-person view orange.");
        // Applies only while DarknessEnabled is on. By itself this flag silences nothing.
        MuteGameMusic = config.Bind("Darkness", "MuteGameMusic", true, "While Darkness is on, silence the game's music in the airport and on the island. The title screen keeps its music; ambience and sound effects are untouched.");

        // Like the other Darkness-dependent switches, this only acts while DarknessEnabled is on.
        AirportEnabled = config.Bind("Airport", "Enabled", true, "While Darkness is on, the airport is dark too: night outside the windows, a few warm lamps in the hall, a lamp over the light stand and a low drone.");
        // A share of the airport's own lighting: the default 0.05 keeps 5 % of it.
        AirportBrightness = config.Bind("Airport", "Brightness", 0.05f, new ConfigDescription("Share of the airport's own lighting that stays (0 = as dark as the island, 1 = vanilla).", new AcceptableValueRange<float>(0f, 1f)));
        // Drives both the hall lamps and the stand's lamp. 0 turns both off, and the top of the
        // range is 3.
        AirportLampIntensity = config.Bind("Airport", "LampIntensity", 0.5f, new ConfigDescription("Brightness of the hall lamps and the light stand's lamp. 0 turns them off.", new AcceptableValueRange<float>(0f, 3f)));
        // A volume set before the game's SFX volume. If the two multiply, the default 0.35 at 50 %
        // SFX plays near 0.175.
        AirportDroneVolume = config.Bind("Airport", "DroneVolume", 0.35f, new ConfigDescription("Volume of the low drone in the dark airport, before the game's SFX volume. 0 turns it off.", new AcceptableValueRange<float>(0f, 1f)));

        // Fear is local to each player, and off while DarknessEnabled is off.
        FearEnabled = config.Bind("Fear", "Enabled", true, "Fear builds while you stand in darkness and drains while you are lit. Local to each player. Also off while Darkness is off.");
        // Full darkness fills fear from 0 to 1 over this many seconds. The default 90 means about
        // 0.011 per second.
        FearSecondsToMax = config.Bind("Fear", "SecondsToMax", 90f, new ConfigDescription("Seconds in full darkness to go from no fear to maximum.", new AcceptableValueRange<float>(5f, 600f)));
        // Full light clears fear from 1 to 0 over this many seconds. With the defaults, 15 s
        // against 90 s means draining runs six times faster than building.
        FearSecondsToClear = config.Bind("Fear", "SecondsToClear", 15f, new ConfigDescription("Seconds fully lit to go from maximum fear to none. Partial light both builds and drains, in proportion.", new AcceptableValueRange<float>(1f, 300f)));
        // Start of the Uneasy tier on the 0..1 fear scale. The heartbeat tempo starts at
        // HeartbeatMinBpm here.
        FearUneasyAt = config.Bind("Fear", "UneasyAt", 0.3f, new ConfigDescription("Fear level where the Uneasy tier starts: vignette, desaturation and heartbeat.", new AcceptableValueRange<float>(0f, 1f)));
        // The 0..1 range is checked for each entry alone. It does not hold AfraidAt at or above
        // UneasyAt, so that rule rests with the code reading both.
        FearAfraidAt = config.Bind("Fear", "AfraidAt", 0.65f, new ConfigDescription("Fear level where the Afraid tier starts: camera shudders and slower stamina regeneration. Never below UneasyAt.", new AcceptableValueRange<float>(0f, 1f)));
        // Vignette strength at maximum fear, and 0 disables it.
        FearVignetteIntensity = config.Bind("Fear", "VignetteIntensity", 0.5f, new ConfigDescription("Darkening of the screen edges at maximum fear. 0 turns it off.", new AcceptableValueRange<float>(0f, 1f)));
        // Given in percent (0..100), unlike the 0..1 fractions of the entries around it.
        FearDesaturation = config.Bind("Fear", "Desaturation", 60f, new ConfigDescription("Colour drained from the view at maximum fear, in percent. 0 turns it off.", new AcceptableValueRange<float>(0f, 100f)));
        // Heartbeat volume at maximum fear, set before the game's SFX volume. 0 turns the
        // heartbeat off.
        FearHeartbeatVolume = config.Bind("Fear", "HeartbeatVolume", 0.6f, new ConfigDescription("Heartbeat volume at maximum fear, before the game's SFX volume. 0 turns it off.", new AcceptableValueRange<float>(0f, 1f)));
        // With the defaults, the tempo runs from 60 bpm at the Uneasy tier to 110 bpm at maximum
        // fear.
        FearHeartbeatMinBpm = config.Bind("Fear", "HeartbeatMinBpm", 60f, new ConfigDescription("Heartbeat tempo when the Uneasy tier starts, in beats per minute.", new AcceptableValueRange<float>(30f, 200f)));
        // Both tempo entries share the 30..200 range independently, so a Max below Min is not
        // rejected here.
        FearHeartbeatMaxBpm = config.Bind("Fear", "HeartbeatMaxBpm", 110f, new ConfigDescription("Heartbeat tempo at maximum fear, in beats per minute.", new AcceptableValueRange<float>(30f, 200f)));
        // Range 0..10. The game's photosensitive setting halves and caps this value.
        FearShakeStrength = config.Bind("Fear", "ShakeStrength", 3.0f, new ConfigDescription("Strength of the camera shudder at maximum fear. Halved and capped by the game's photosensitive setting. 0 turns it off.", new AcceptableValueRange<float>(0f, 10f)));
        // Average seconds between shudders in the Afraid tier; the gap gets shorter as fear rises.
        FearShakeInterval = config.Bind("Fear", "ShakeInterval", 6f, new ConfigDescription("Average seconds between shudders in the Afraid tier; shorter as fear rises.", new AcceptableValueRange<float>(1f, 60f)));
        // A multiplier on stamina regeneration: the default 0.5 halves it from the Afraid tier up,
        // and 0 stops it.
        FearStaminaRegenMultiplier = config.Bind("Fear", "StaminaRegenMultiplier", 0.5f, new ConfigDescription("Stamina regeneration speed from the Afraid tier up (1 = vanilla).", new AcceptableValueRange<float>(0f, 1f)));
        // The default Both drops the held item first, then stumbles. None holds fear at maximum
        // instead of resetting it.
        FearPanicReaction = config.Bind("Fear", "PanicReaction", Fear.PanicReaction.Both, "What happens when fear reaches maximum: drop the held item, stumble, both (drop first), or nothing (fear then stays at maximum).");
        // Minimum gap between panics. With a fallback of 0.5 and SecondsToMax of 90, refilling
        // from 0.5 to 1 takes 45 s of full darkness, which matches this default of 45.
        FearPanicCooldown = config.Bind("Fear", "PanicCooldown", 45f, new ConfigDescription("Minimum seconds between two panics.", new AcceptableValueRange<float>(1f, 600f)));
        // Fear is set to this level after a panic, so 0 would fully clear it and 1 would leave it
        // at maximum.
        FearPanicFallback = config.Bind("Fear", "PanicFallback", 0.5f, new ConfigDescription("Fear level right after a panic.", new AcceptableValueRange<float>(0f, 1f)));
        // Only used when the reaction includes a stumble, and only while the player stands on the
        // ground.
        FearPanicStumbleSeconds = config.Bind("Fear", "PanicStumbleSeconds", 1.5f, new ConfigDescription("How long a panic stumble keeps you down. Only happens while standing on the ground, never while climbing.", new AcceptableValueRange<float>(0.2f, 5f)));
        // 0 collapses in place, and the top of the range is 3.
        FearPanicStumbleForce = config.Bind("Fear", "PanicStumbleForce", 1f, new ConfigDescription("Forward push of a panic stumble (1 = default, 0 = collapse in place).", new AcceptableValueRange<float>(0f, 3f)));
        FearShowMeter = config.Bind("Fear", "ShowMeter", true, "Show the fear bar above the stamina bar while fear is running, with ticks where the Uneasy and Afraid tiers start.");
        // The default -1 is the off sentinel. 1 also fires panics each time PanicCooldown allows.
        DebugForceFear = config.Bind("Fear", "DebugForceFear", -1f, new ConfigDescription("Debugging aid: holds fear at this level (0 to 1) to test the effects; 1 also triggers panics on their cooldown. -1 = off.", new AcceptableValueRange<float>(-1f, 1f)));

        // Applies on waking on the island and after a revive. GrantStartingRefill, by contrast, is
        // not granted after a revive.
        GrantStartingLight = config.Bind("Loadout", "GrantStartingLight", true, "Give each player a light when they wake up on the island and after a revive.");
        // 0 is a sentinel that keeps the vanilla burn time, which is why the range starts at 0.
        LanternFuelSeconds = config.Bind("Loadout", "LanternFuelSeconds", 600f, new ConfigDescription("Burn time of a full Lantern in seconds. 0 keeps the vanilla value.", new AcceptableValueRange<float>(0f, 3600f)));
        // Covers both Lantern kinds, and a stowed lantern keeps burning fuel.
        LanternStaysLitWhenStowed = config.Bind("Loadout", "LanternStaysLitWhenStowed", true, "A lit Lantern or Faerie Lantern keeps burning, and keeps using fuel, after it is put away.");
        // Taken before LanternRangeScale. With the defaults, the reach is 6 × 1.25 = 7.5 m stowed,
        // against 10 × 1.25 = 12.5 m held. 0 means the same reach as when held.
        StowedLanternReach = config.Bind("Loadout", "StowedLanternReach", 6f, new ConfigDescription("Reach of a stowed lantern's light from its carrier's hip, in metres, before LanternRangeScale (a held Lantern reaches 10 before it). The carrier is always fully lit. 0 = as far as when held.", new AcceptableValueRange<float>(0f, 20f)));
        // Applies to held and stowed reach of both Lantern kinds, but not to the Flashlight.
        LanternRangeScale = config.Bind("Loadout", "LanternRangeScale", 1.25f, new ConfigDescription("Scales how far every Lantern and Faerie Lantern shines, held and stowed (1 = vanilla, where a held Lantern reaches 10 m). Not the Flashlight.", new AcceptableValueRange<float>(0.5f, 3f)));
        DefaultLight = config.Bind("Loadout", "DefaultLight", Loadout.LightChoice.Random, "Light handed out to a player who left the airport with no light in hand or pocket (also after joining a run under way, resuming a save or starting straight on the island). Random is rolled once per run. A Flashlight only exists for players running this mod, the host included.");
        // A multiple of the base game's burn time, so the default 2 doubles it. Only Faerie
        // Lanterns spawned after a change are affected.
        FaerieLanternFuelScale = config.Bind("Loadout", "FaerieLanternFuelScale", 2f, new ConfigDescription("Burn time of a full Faerie Lantern as a multiple of the base game's (1 = vanilla). A Faerie Lantern cannot be refuelled: Lamp Oil and the campfire recharge skip it. Applies to Faerie Lanterns spawned afterwards.", new AcceptableValueRange<float>(0.5f, 20f)));
        // Batteries go with a Flashlight and Lamp Oil with a Lantern. The refill is given on
        // waking, not after a revive.
        GrantStartingRefill = config.Bind("Loadout", "GrantStartingRefill", true, "Also give each player one refill for their light when they wake up on the island: Batteries with a Flashlight, Lamp Oil with a Lantern. Not after a revive.");

        // Flare light counts as light for fear and the stalker, unlike the ItemGlow entries.
        FlareEnabled = config.Bind("Flare", "Enabled", true, "While the Darkness is on, a lit Flare shines a flickering light in its colour around it. A scout in it counts as lit, so it drains fear and keeps the stalker away; it cannot be snuffed. The host's value counts for the stalker.");
        // 120 s by default, counted from when the host first saw the flare lit. 0 means the flare
        // never burns out.
        FlareBurnSeconds = config.Bind("Flare", "BurnSeconds", 120f, new ConfigDescription("Seconds a lit Flare keeps its light and its plume before both fade out together over the last few seconds. The flare still counts as lit for the game, so the summit helicopter still comes. Counted from when the host first saw the flare lit. 0 = never burns out. The host's value is used by everyone.", new AcceptableValueRange<float>(0f, 1800f)));
        // Also the protected radius. Example: the default 20 m closes in to 40 % of it, or 8 m, as
        // the flare fades.
        FlareRange = config.Bind("Flare", "Range", 20f, new ConfigDescription("Reach of a lit Flare's light, in metres, and of the area it protects: both close in to 40 % of it while the flare fades out. The host's value is used by everyone.", new AcceptableValueRange<float>(2f, 40f)));
        // Brightness only: this does not change Range or the protected area.
        FlareIntensity = config.Bind("Flare", "Intensity", 24f, new ConfigDescription("Brightness of a lit Flare's light.", new AcceptableValueRange<float>(0f, 50f)));
        // Also gates Flare rarity, the campfire Flare and loading or firing a Flare Gun already
        // carried. The host's value decides all of these.
        FlareGunEnabled = config.Bind("FlareGun", "Enabled", true, "The Flare Gun: it turns up in luggage and as an extra pick at the airport light stand (loaded with 3 Flares), loads up to 3 of the Flares you carry and fires them; Flares are more common and every newly lit campfire leaves one. Off: no Flare Gun in luggage or at the stand, no Flare by campfires, Flares are as common as in the base game, and a Flare Gun already carried neither loads nor fires. The host's value decides luggage, campfires and whether Flares are loaded and fired.");
        // Range at 45 degrees over flat ground under 40 % gravity. For a drag-free arc, that
        // implies a launch speed of sqrt(Range × 0.4 × g); if g is 9.81, the default 175 m needs
        // about 26 m/s.
        FlareGunRange = config.Bind("FlareGun", "Range", 175f, new ConfigDescription("How far a Flare Gun shot carries at its best angle (45 degrees) over flat ground, in metres. A shot Flare feels 40 % of the game's gravity while it flies, and a longer range launches it faster along a flatter arc. The host fires every shot, so the host's value counts.", new AcceptableValueRange<float>(30f, 300f)));
        // A multiple of the Rope Cannon's luggage chance, and 0 means the gun never turns up.
        FlareGunLootScale = config.Bind("FlareGun", "LootScale", 1f, new ConfigDescription("How often the Flare Gun turns up in luggage, as a multiple of the Rope Cannon's chance (1 = as often as the Rope Cannon, 0 = never). Applies to luggage opened afterwards. The host fills luggage, so the host's value counts.", new AcceptableValueRange<float>(0f, 10f)));
        // A multiple of the base game's Flare chance, so the default 3 triples it.
        FlareGunFlareLootScale = config.Bind("FlareGun", "FlareLootScale", 3f, new ConfigDescription("How often Flares turn up in luggage, as a multiple of the base game's chance (1 = vanilla). Applies to luggage opened afterwards. The host fills luggage, so the host's value counts.", new AcceptableValueRange<float>(0f, 10f)));
        // Given in percent (0..100), unlike GrabChanceAtNoHunt, which uses a 0..1 fraction. The
        // default 100 means every first lighting leaves a Flare.
        FlareGunCampfireFlareChance = config.Bind("FlareGun", "CampfireFlareChance", 100f, new ConfigDescription("Chance, in percent, that a campfire lit for the first time leaves a Flare beside it (0 = never). The host decides and spawns it, so the host's value counts.", new AcceptableValueRange<float>(0f, 100f)));

        // Purely visual light, not counted for fear or the stalker.
        RocketpackGlowEnabled = config.Bind("ItemGlow", "RocketpackExhaust", true, "While the Darkness is on, a Rocketpack's exhaust lights its surroundings while it thrusts. Purely visual: it does not count as light for fear or the stalker.");
        DynamiteGlowEnabled = config.Bind("ItemGlow", "DynamiteFuse", true, "While the Darkness is on, a burning Dynamite fuse gives a small glow. Purely visual: it does not count as light for fear or the stalker.");
        // Shared by both glows above; 0 turns both off even while their own flags are true.
        ItemGlowIntensity = config.Bind("ItemGlow", "Intensity", 1f, new ConfigDescription("Brightness of those glows (1 = default, 0 turns both off).", new AcceptableValueRange<float>(0f, 5f)));

        // Offsets below are measured from the kiosk, not in world axes.
        StandEnabled = config.Bind("Stand", "Enabled", true, "Set up the light stand next to the airport check-in kiosk, where players take the Lantern or Flashlight they start the run with.");
        // The default -3.11 is negative, so the stand sits 3.11 m to the kiosk's left.
        StandRight = config.Bind("Stand", "Right", -3.11f, new ConfigDescription("Distance from the kiosk to the stand along the kiosk's right side, in metres (negative = left).", new AcceptableValueRange<float>(-15f, 15f)));
        // Forward offset from the kiosk; a negative value places the stand behind it.
        StandForward = config.Bind("Stand", "Forward", 2.5f, new ConfigDescription("Distance from the kiosk to the stand along the kiosk's front, in metres (negative = behind).", new AcceptableValueRange<float>(-15f, 15f)));
        // Added to the floor the stand is snapped to, so 0 leaves it on the floor and -1 sinks it
        // by a metre.
        StandUp = config.Bind("Stand", "Up", 0f, new ConfigDescription("Height of the stand above the floor it is snapped to, in metres (negative = sunk into it). Only for placing the stand by hand; 0 puts it on the floor.", new AcceptableValueRange<float>(-1f, 2f)));
        // A turn relative to the kiosk's facing, within ±180 degrees.
        StandYaw = config.Bind("Stand", "Yaw", 0f, new ConfigDescription("Turn of the stand relative to the kiosk's facing, in degrees.", new AcceptableValueRange<float>(-180f, 180f)));

        // Only Flashlights spawned after a change pick up a new value.
        FlashlightFuelSeconds = config.Bind("Flashlight", "FuelSeconds", 300f, new ConfigDescription("Burn time of a full Flashlight in seconds. Applies to Flashlights spawned afterwards.", new AcceptableValueRange<float>(10f, 3600f)));
        // The beam fades over the last third of its reach. With the default 250 m, fading starts
        // near 167 m.
        FlashlightRange = config.Bind("Flashlight", "Range", 250f, new ConfigDescription("How far the beam reaches from the holder, in metres. It fades out over the last third.", new AcceptableValueRange<float>(5f, 400f)));
        FlashlightThrow = config.Bind("Flashlight", "Throw", 40f, new ConfigDescription("How well the beam keeps its brightness over distance. 0 fades within a few metres like a bare bulb; higher values fade more gradually and still show on distant terrain.", new AcceptableValueRange<float>(0f, 100f)));
        // Width of the lit patch at 20 m. For a cone, the default 9 m gives a half-angle of
        // atan(4.5 / 20), about 12.7 degrees, or roughly 25 degrees across.
        FlashlightBeamWidth = config.Bind("Flashlight", "BeamWidth", 9f, new ConfigDescription("Width of the lit patch 20 metres ahead, in metres.", new AcceptableValueRange<float>(1f, 30f)));
        // At 1, an object 10 m ahead is fully lit. The default 0.7 is fainter, and the range goes
        // up to 10.
        FlashlightIntensity = config.Bind("Flashlight", "Intensity", 0.7f, new ConfigDescription("Brightness of the beam. At 1 something 10 metres ahead is fully lit; lower is fainter, higher keeps things fully lit further out.", new AcceptableValueRange<float>(0f, 10f)));
        // A share of FlashlightIntensity: the default 1 gives the spill 0.7, the same as the beam.
        FlashlightSpill = config.Bind("Flashlight", "Spill", 1f, new ConfigDescription("Brightness of the faint pool of light around the holder's feet, as a share of Intensity. 0 turns it off.", new AcceptableValueRange<float>(0f, 3f)));
        FlashlightLightColor = config.Bind("Flashlight", "LightColor", new Color(1f, 0.78f, 0.42f), "Colour of the beam.");
        // Time for the beam to catch up with the view, in seconds; 0 makes it follow rigidly.
        FlashlightAimSmoothing = config.Bind("Flashlight", "AimSmoothing", 0.06f, new ConfigDescription("Seconds the beam takes to catch up with the holder's view. 0 follows it rigidly.", new AcceptableValueRange<float>(0f, 0.5f)));

        // Uses the Rarity enum without a range. The host fills luggage, so only the host's value
        // counts.
        BatteriesRarity = config.Bind("Refills", "BatteriesRarity", Rarity.Common, "How often Batteries turn up in luggage, on the game's rarity scale. Applies to luggage opened afterwards. The host fills luggage, so the host's value counts.");
        // Same scale and host rule as BatteriesRarity, applied to Lamp Oil.
        LampOilRarity = config.Bind("Refills", "LampOilRarity", Rarity.Common, "How often Lamp Oil turns up in luggage, on the game's rarity scale. Applies to luggage opened afterwards. The host fills luggage, so the host's value counts.");
        // The only feature switch in this class that defaults to false.
        CampfireRecharge = config.Bind("Refills", "CampfireRecharge", false, "Standing by a lit campfire slowly refuels every Lantern and Flashlight you carry. A Faerie Lantern cannot be refuelled and is skipped.");
        // Time from empty to full. For the default 600 s Lantern that is 5 s of fuel per second by
        // the fire, and for the 300 s Flashlight, 2.5.
        CampfireRechargeSeconds = config.Bind("Refills", "CampfireRechargeSeconds", 120f, new ConfigDescription("Seconds by a campfire to refuel a light from empty to full.", new AcceptableValueRange<float>(10f, 1800f)));
        // One refill per living player, chosen by the emptiest light they carry. Faerie Lanterns
        // are left out.
        CampfireSuppliesEnabled = config.Bind("CampfireSupplies", "Enabled", true, "The first time each campfire on the island is lit, a refill per living player is left on the ground beside it: Lamp Oil for a Lantern, Batteries for a Flashlight (the emptiest light they carry counts, one stowed in a backpack too; a Faerie Lantern is ignored, since it cannot be refuelled, and a player without a light, or whose only light is a Faerie Lantern, gets either at random). The host decides and spawns, so the host's value counts.");
        // Left with those refills, so it depends on CampfireSuppliesEnabled.
        CampfireSpareLight = config.Bind("CampfireSupplies", "SpareLight", true, "With those refills, one spare light is left too: a Lantern or a Flashlight, at random. The host's value counts.");
        // Example: 0.5 of the default tanks gives a spare Lantern 300 s and a spare Flashlight 150
        // s. The lower bound 0.05 keeps a spare light from arriving empty.
        CampfireSpareLightFuel = config.Bind("CampfireSupplies", "SpareLightFuel", 0.5f, new ConfigDescription("Share of a full tank the spare light holds. The host's value counts.", new AcceptableValueRange<float>(0.05f, 1f)));
        // Counts players in the lobby at the start of a new run; late joiners get none.
        BeachFannyPacks = config.Bind("Beach", "FannyPacks", true, "At the start of a new run, one Fanny Pack per player in the lobby lies next to the beach backpack. Players who join later get none. The host spawns them, so the host's value counts.");

        // Master switch for the stalker, needing DarknessEnabled on as well. The host's value
        // counts.
        StalkerEnabled = config.Bind("Stalker", "Enabled", true, "On the island, while the Darkness is on, the Scoutmaster becomes a stalker: it creeps up on players in the dark, never steps into light, can snuff the lantern of a player no other light reaches, freezes in a Flashlight beam, and may drag a player away (always once their hunt level is full). The host's value counts.");
        // Average wait for a player with no hunt level, 120 s by default.
        StalkerEncounterInterval = config.Bind("Stalker", "EncounterInterval", 120f, new ConfigDescription("Average seconds of darkness between two encounters for a player with no hunt level. The host's value counts.", new AcceptableValueRange<float>(15f, 900f)));
        // Wait for a player with a full hunt level, 45 s by default. By their names and ranges,
        // levels in between fall between the two waits.
        StalkerHuntedEncounterInterval = config.Bind("Stalker", "HuntedEncounterInterval", 45f, new ConfigDescription("Average seconds between encounters for a player whose hunt level is full. The host's value counts.", new AcceptableValueRange<float>(10f, 900f)));
        // Shared by all players, so several players in the dark do not shorten the gap between
        // visits. 0 means no pause.
        StalkerEncounterCooldown = config.Bind("Stalker", "EncounterCooldown", 120f, new ConfigDescription("Seconds after the stalker leaves before it can come for anyone again, whoever it was after. It is shared by every player, so a group is not visited more often than one player alone. Time in the dark keeps counting meanwhile, so the next visit can come right when it ends. A cliff fall stretches it like it does the waits. 0 = no pause. The host's value counts.", new AcceptableValueRange<float>(0f, 900f)));
        // Int from 1 to 5. At 1, being driven off once ends the visit.
        StalkerAttempts = config.Bind("Stalker", "Attempts", 2, new ConfigDescription("How many tries one visit has: each time light or a stare drives the stalker off it slips away and comes back once more, until this many have failed, and then it gives up for good. 1 = it never comes back within a visit. The host's value counts.", new AcceptableValueRange<int>(1, 5)));
        // Lower bound of the regroup pause. A downed or unlit target is revisited after about a
        // second regardless.
        StalkerRegroupMinSeconds = config.Bind("Stalker", "RegroupMinSeconds", 15f, new ConfigDescription("Shortest pause, in seconds, before the stalker comes back after being driven off. For a player who has gone down or whose light has died it still comes back after about a second. The host's value counts.", new AcceptableValueRange<float>(1f, 300f)));
        // The pause is picked between this and the minimum; a maximum below the minimum falls back
        // to the minimum.
        StalkerRegroupMaxSeconds = config.Bind("Stalker", "RegroupMaxSeconds", 30f, new ConfigDescription("Longest pause, in seconds, before the stalker comes back after being driven off; the pause is picked between the shortest and this. Below the shortest, the shortest is used. The host's value counts.", new AcceptableValueRange<float>(1f, 300f)));
        // The nearest appear distance. When no hidden dark spot is free, the fallback ring is as
        // wide as the range: with the defaults 20 to 30 m, it runs from 30 to 40 m.
        StalkerAppearMinDistance = config.Bind("Stalker", "AppearMinDistance", 20f, new ConfigDescription("Nearest, in metres, the stalker appears to its target (on the ground, or on the cliff around a climbing target). Every time it appears, also when it comes back for another try. When no hidden dark spot is free in that range, it appears in the ring just beyond: from AppearMaxDistance out by the width of the range. The host's value counts.", new AcceptableValueRange<float>(5f, 60f)));
        // A maximum below AppearMinDistance falls back to the minimum. The ranges themselves do
        // not order the two.
        StalkerAppearMaxDistance = config.Bind("Stalker", "AppearMaxDistance", 30f, new ConfigDescription("Farthest, in metres, the stalker appears from its target. Below AppearMinDistance, AppearMinDistance is used. The farther it starts, the longer it takes to reach anyone. The host's value counts.", new AcceptableValueRange<float>(5f, 60f)));
        StalkerPanicsToGrab = config.Bind("Stalker", "PanicsToGrab", 3f, new ConfigDescription("Fear panics that fill a player's hunt level, after which every encounter with the stalker is a grab.", new AcceptableValueRange<float>(1f, 20f)));
        // Distance to the nearest other conscious player beyond which a player counts as alone.
        StalkerAloneDistance = config.Bind("Stalker", "AloneDistance", 25f, new ConfigDescription("Metres from every other conscious player beyond which a player counts as alone and their hunt level rises.", new AcceptableValueRange<float>(5f, 200f)));
        // Fills the hunt level from empty. At the default 120 s, a player alone for 60 s reaches
        // half.
        StalkerAloneSecondsToGrab = config.Bind("Stalker", "AloneSecondsToGrab", 120f, new ConfigDescription("Seconds alone that fill the hunt level from empty.", new AcceptableValueRange<float>(10f, 1800f)));
        // Empties a full hunt level. At the default 60 s, clearing runs twice as fast as filling,
        // so a half level clears in 30 s by a fire.
        StalkerCampfireSecondsToClear = config.Bind("Stalker", "CampfireSecondsToClear", 60f, new ConfigDescription("Seconds by a lit campfire that empty a full hunt level.", new AcceptableValueRange<float>(5f, 900f)));
        // Seconds in a Flashlight beam before the stalker backs off. The host's value counts.
        StalkerBeamSecondsToRetreat = config.Bind("Stalker", "BeamSecondsToRetreat", 3f, new ConfigDescription("Seconds held in a Flashlight beam before the stalker backs off and vanishes. The host's value counts.", new AcceptableValueRange<float>(0.5f, 30f)));
        // Injury as a share of the health bar: the default 0.15 takes 15 % of it.
        StalkerGrabInjury = config.Bind("Stalker", "GrabInjury", 0.15f, new ConfigDescription("Injury a grab deals, as a share of the health bar.", new AcceptableValueRange<float>(0f, 1f)));
        // Grab chance at an empty hunt level, rising linearly to 1 at a full level. Example: with
        // the default 0.3, a half level gives 0.3 + 0.5 × 0.7 = 0.65.
        StalkerGrabChanceAtNoHunt = config.Bind("Stalker", "GrabChanceAtNoHunt", 0.3f, new ConfigDescription("Chance that an encounter with a player whose hunt level is empty ends in a grab instead of a close call. It rises linearly with the hunt level to certain at a full level; rolled once per encounter. The host's value counts.", new AcceptableValueRange<float>(0f, 1f)));
        // A rate on the encounter wait for a player lit only by their own lantern. At 0.5 the wait
        // runs down half as fast, and 0 freezes it.
        StalkerLitEncounterRate = config.Bind("Stalker", "LitEncounterRate", 0.5f, new ConfigDescription("How fast the wait for the next encounter runs down for a player lit only by a Lantern or Faerie Lantern they carry, compared with a player in the dark (0.5 = half as fast). 0 = such a player is safe, as in any other light. The host's value counts.", new AcceptableValueRange<float>(0f, 1f)));
        // Snuff length in seconds, and 0 disables snuffing. The lantern burns no fuel while
        // snuffed.
        StalkerSnuffSeconds = config.Bind("Stalker", "SnuffSeconds", 10f, new ConfigDescription("Longest the stalker keeps out the lantern of a player it alone lights; the lantern relights as soon as it stops going after that player (the encounter ends, it backs off, it turns on someone else or it is set on fire; after a grab, once it has backed off and faded, about 4 seconds later). It burns no fuel meanwhile. 0 = it never snuffs a lantern. The host's value counts.", new AcceptableValueRange<float>(0f, 30f)));
        // Warning stutter in seconds before the lantern goes out.
        StalkerSnuffWarnSeconds = config.Bind("Stalker", "SnuffWarnSeconds", 2f, new ConfigDescription("Seconds the lantern stutters as a warning before it goes out. The host's value counts.", new AcceptableValueRange<float>(0f, 10f)));
        // Counted from the start of a snuff. With a full 10 s snuff, the same lantern is spared
        // for the remaining 50 s after it relights.
        StalkerSnuffCooldown = config.Bind("Stalker", "SnuffCooldown", 60f, new ConfigDescription("Seconds after a snuff starts before the same lantern can be snuffed again. The host's value counts.", new AcceptableValueRange<float>(0f, 600f)));
        // Fear added by a close call. Three at the default 0.33 take a calm player to 0.99, still
        // short of the 1.0 that panics.
        StalkerCloseCallFear = config.Bind("Stalker", "CloseCallFear", 0.33f, new ConfigDescription("Fear added when the stalker stops in front of a player instead of grabbing them (1 = from calm straight to panic). 0 turns it off. The host decides when; the amount is the host's value.", new AcceptableValueRange<float>(0f, 1f)));
        // Once per attempt, so the Attempts setting caps how often one visit adds it.
        StalkerNoticeFear = config.Bind("Stalker", "NoticeFear", 0.33f, new ConfigDescription("Fear added to the player who notices the stalker while it lurks, once per attempt (1 = from calm straight to panic). 0 turns it off. The amount is the host's value.", new AcceptableValueRange<float>(0f, 1f)));
        // Added to other players once per encounter, on the first notice only.
        StalkerNoticeFearOthers = config.Bind("Stalker", "NoticeFearOthers", 0.1f, new ConfigDescription("Fear added to every other player when they hear the sting of the stalker's first notice in an encounter. 0 turns it off. The amount is the host's value.", new AcceptableValueRange<float>(0f, 1f)));
        // Lights within this radius flicker. The dip depth comes from DreadFlickerDepth, so
        // setting that to 0 also stops this flicker.
        StalkerFlickerRadius = config.Bind("Stalker", "FlickerRadius", 15f, new ConfigDescription("Lanterns, Flashlights and hip lights within this many metres of the stalker flicker, harder the closer it is, while it is out. 0 turns it off. Independent of Dread FlickerEnabled (the low-fuel warning); the dip depth is Dread FlickerDepth.", new AcceptableValueRange<float>(0f, 60f)));
        // Fear rises 3 times faster at this distance and up to NearFearMultiplier at 2 m; 0
        // disables the effect.
        StalkerNearFearRadius = config.Bind("Stalker", "NearFearRadius", 12f, new ConfigDescription("Within this many metres of the stalker, fear in the dark rises faster: 3 times at this distance, up to NearFearMultiplier at 2 metres. 0 turns it off.", new AcceptableValueRange<float>(0f, 60f)));
        // Reached at 2 m. With the defaults, fear builds at 8 × 1/90, about 0.09 per second, so
        // full fear comes in roughly 11 s.
        StalkerNearFearMultiplier = config.Bind("Stalker", "NearFearMultiplier", 8f, new ConfigDescription("How many times faster fear rises in the dark with the stalker 2 metres away.", new AcceptableValueRange<float>(1f, 30f)));
        // One strength for the notice sting, the feint and the grab scare; 0 disables all three.
        StalkerScareStrength = config.Bind("Stalker", "ScareStrength", 1f, new ConfigDescription("Strength of the short scare (a sting, a dark pulse and a jolt) when you notice the stalker (every other player hears the sting alone), when it feints at you after putting your lantern out and when it grabs you. 0 turns it off.", new AcceptableValueRange<float>(0f, 1f)));
        // Covers both the whistle and the drone, set before the game's SFX volume.
        StalkerCallVolume = config.Bind("Stalker", "CallVolume", 0.6f, new ConfigDescription("Volume of the distant whistle every player hears when the stalker comes, and of the low drone while it is out, before the game's SFX volume. 0 turns them off.", new AcceptableValueRange<float>(0f, 1f)));
        // Footsteps and cliff-claw sounds, heard up to about 30 m away.
        StalkerStepVolume = config.Bind("Stalker", "StepVolume", 0.8f, new ConfigDescription("Volume of the stalker's heavy footsteps, which every player hears from its feet while it walks or runs on the ground, and of its claws as it grabs and lets go of a cliff, up to about 30 metres away, before the game's SFX volume. 0 turns them off.", new AcceptableValueRange<float>(0f, 1f)));
        // Only a hand-held lit lantern within this distance counts; 0 disables frying. Frying
        // triggers after FrySeconds.
        StalkerFryDistance = config.Bind("Stalker", "FryDistance", 4f, new ConfigDescription("A lit Lantern or Faerie Lantern held in hand (not on the hip) this many metres from the stalker for FrySeconds fries it: it lets go of anyone it drags, stops, staggers, smokes and hisses, then burns away. 0 turns frying off. The host's value counts.", new AcceptableValueRange<float>(0f, 10f)));
        // With the default 0.5 s, a brief pass within FryDistance is enough.
        StalkerFrySeconds = config.Bind("Stalker", "FrySeconds", 0.5f, new ConfigDescription("Seconds a lantern has to be held within FryDistance to fry the stalker. The host's value counts.", new AcceptableValueRange<float>(0.1f, 5f)));
        // Burn time before the fried stalker vanishes, whether herded or not.
        StalkerFryMaxSeconds = config.Bind("Stalker", "FryMaxSeconds", 3f, new ConfigDescription("Seconds a fried stalker burns, flames growing, before it is gone in a puff, herded or not. The host's value counts.", new AcceptableValueRange<float>(1f, 30f)));
        // Range in which a held lit lantern pushes a fried stalker; 0 disables herding.
        StalkerHerdDistance = config.Bind("Stalker", "HerdDistance", 4f, new ConfigDescription("A held lit lantern this close pushes a fried stalker: it staggers backwards away from it, so players can herd it. 0 turns herding off. The host's value counts.", new AcceptableValueRange<float>(0f, 10f)));
        // Measured below the point where the stalker was fried, not from the ground it walks on.
        StalkerCliffDropMetres = config.Bind("Stalker", "CliffDropMetres", 10f, new ConfigDescription("A fried stalker that goes over a drop and falls this many metres below where it was fried falls screaming and is gone, and every player gets a reprieve. The host's value counts.", new AcceptableValueRange<float>(2f, 100f)));
        // Multiplies every player's encounter wait. One panic's worth, 1 / PanicsToGrab (a third
        // at the default 3), comes off each hunt level.
        StalkerCliffReprieveGapScale = config.Bind("Stalker", "CliffReprieveGapScale", 2f, new ConfigDescription("The reprieve after a cliff fall: every player's wait for their next encounter is multiplied by this, and one panic's worth comes off every player's hunt level. The host's value counts for the wait.", new AcceptableValueRange<float>(1f, 5f)));
        // Off keeps encounters and appearances off walls, but a stalker already out still follows
        // its target onto them.
        StalkerHuntOnWalls = config.Bind("Stalker", "HuntOnWalls", true, "Cliffs are not safe: an encounter can start while a scout climbs, and the stalker can appear clinging to a dark cliff face near them, out of sight. Off: it only comes for scouts off the wall and only appears on the ground; it still follows a target up and down walls once it is out. The host's value counts.");
        // A multiple of a scout's climbing speed while unnoticed; the default 0.3 is under a
        // third. Climbing down uses the game's slide speed.
        StalkerLurkClimbSpeed = config.Bind("Stalker", "LurkClimbSpeed", 0.3f, new ConfigDescription("How fast the stalker climbs while nobody has noticed it, as a multiple of a scout's climbing speed (also after its lurk runs out and when it rushes, until someone notices it). Climbing down always goes at the game's slide speed. The host's value counts.", new AcceptableValueRange<float>(0.1f, 3f)));
        // Speed once noticed, or when climbing away from light. The default 1.15 is slightly
        // faster than a scout.
        StalkerClimbSpeed = config.Bind("Stalker", "ClimbSpeed", 1.15f, new ConfigDescription("How fast the stalker climbs once it has been noticed and when it climbs away from light, as a multiple of a scout's climbing speed (a rush or a feint climbs no faster). Climbing down always goes at the game's slide speed. The host's value counts.", new AcceptableValueRange<float>(0.3f, 3f)));
        // Local: each player's own value decides only what they see.
        StalkerForm = config.Bind("Stalker", "Form", true, "While it is the stalker, the Scoutmaster has a body of its own: a slender, wrong-proportioned pale mottled humanoid with bruised joints, exposed ribs and spine, uneven shoulders, long splayed fingers, and a smooth elongated featureless head with sunken eye hollows and a faint seam, dark until light falls on it. Only the look changes: it moves, climbs and grabs as before. Off: it keeps the Scoutmaster's look. Your own value counts: it changes only what you see.");
        // Local and tied to the room's clock, so players with equal values see the same twitches.
        // No effect while Form is off.
        StalkerFormTwitch = config.Bind("Stalker", "FormTwitch", 0.5f, new ConfigDescription("How much the stalker's body twitches: a jerk of its head or a shoulder now and then, more often while it stands still, often and hard while it burns. 0 turns it off. The twitches follow the room's clock, so players with the same value see the same jerk at the same moment. Your own value counts; does nothing while Form is off.", new AcceptableValueRange<float>(0f, 1f)));

        // Local. Needs FearEnabled and starts at the Uneasy tier.
        DreadSoundsEnabled = config.Bind("Dread", "SoundsEnabled", true, "From the Uneasy fear tier up, hear footsteps, falling pebbles, breathing and distant moans from dark spots out of view. Local to each player; off while Fear is off.");
        // Volume of the dread sounds, set before the game's SFX volume.
        DreadSoundVolume = config.Bind("Dread", "SoundVolume", 0.7f, new ConfigDescription("Volume of those sounds, before the game's SFX volume. 0 turns them off.", new AcceptableValueRange<float>(0f, 1f)));
        // The interval at Uneasy, falling to about a third at maximum fear: the default 15 s
        // becomes about 5 s.
        DreadSoundInterval = config.Bind("Dread", "SoundInterval", 15f, new ConfigDescription("Average seconds between two sounds when the Uneasy tier starts; about a third of that at maximum fear.", new AcceptableValueRange<float>(2f, 120f)));
        // Starts at the Afraid tier and is part of the dread sounds, so it needs SoundsEnabled.
        DreadStalkerStepsEnabled = config.Bind("Dread", "StalkerStepsEnabled", true, "From the Afraid fear tier up, the dread sounds now and then include the stalker's heavy steps coming towards you from the dark, which stop dead before they arrive. Nothing is there. Local to each player; off while SoundsEnabled is off.");
        // Local and needs FearEnabled; the eyes start at the Afraid tier.
        DreadEyesEnabled = config.Bind("Dread", "EyesEnabled", true, "From the Afraid fear tier up, a pair of glowing eyes now and then watches from the dark. They never move and close when light reaches them, when you stare at them or walk towards them. Local to each player; off while Fear is off.");
        // The interval at Afraid, falling to about half at maximum fear: the default 30 s becomes
        // about 15 s.
        DreadEyesInterval = config.Bind("Dread", "EyesInterval", 30f, new ConfigDescription("Average seconds between two pairs of eyes when the Afraid tier starts; about half that at maximum fear.", new AcceptableValueRange<float>(5f, 300f)));
        // Nearest spawn distance for the eyes.
        DreadEyesMinDistance = config.Bind("Dread", "EyesMinDistance", 10f, new ConfigDescription("Closest the eyes ever appear, in metres.", new AcceptableValueRange<float>(5f, 50f)));
        // A maximum below EyesMinDistance does not stop the eyes appearing; the min rule is
        // applied by the code reading both.
        DreadEyesMaxDistance = config.Bind("Dread", "EyesMaxDistance", 25f, new ConfigDescription("Furthest the eyes appear, in metres. Never below EyesMinDistance.", new AcceptableValueRange<float>(5f, 80f)));
        DreadEyesOnWalls = config.Bind("Dread", "EyesOnWalls", true, "The eyes can also watch from a dark cliff face in view, as if something clung to it, not only from the ground.");
        // Low-fuel stutter only, independent of the stalker's flicker radius.
        DreadFlickerEnabled = config.Bind("Dread", "FlickerEnabled", true, "Lanterns, Flashlights and hip lights stutter when their fuel runs low, as a warning. Everyone running the mod sees a carried light flicker. Does not affect the flicker near the stalker (Stalker FlickerRadius).");
        // Share of a full tank. At the default 0.2, a 600 s Lantern starts to flicker with 120 s
        // left, and a 300 s Flashlight with 60 s.
        DreadFlickerBelowFuel = config.Bind("Dread", "FlickerBelowFuel", 0.2f, new ConfigDescription("Share of a full tank below which a light starts to flicker.", new AcceptableValueRange<float>(0f, 0.5f)));
        // Dims to 1 minus this value: 0.6 leaves 40 %. The cap of 0.9 keeps at least 10 %
        // brightness, so a flickering light never goes fully dark.
        DreadFlickerDepth = config.Bind("Dread", "FlickerDepth", 0.6f, new ConfigDescription("How far a flicker dims the light (0.6 = down to 40 % brightness); also how deep the flicker near the stalker dips, so 0 turns both off. A light never goes fully dark, so flicker does not count as darkness.", new AcceptableValueRange<float>(0f, 0.9f)));

        // Local and never counted as light. Needs DarknessEnabled.
        FirefliesEnabled = config.Bind("Fireflies", "Enabled", true, "A few faint fireflies drift around every unopened piece of luggage, showing only while you look towards it. They go out once it is opened and while the stalker is within FlickerRadius of it. Local to each player and never count as light. Off while Darkness is off.");
        // Count seen at the edge of Range. Both counts are ints bounded to 0..8.
        FirefliesCountFar = config.Bind("Fireflies", "CountFar", 2, new ConfigDescription("Fireflies around a piece of luggage seen from the edge of Range. More gather steadily as you approach, up to CountNear.", new AcceptableValueRange<int>(0, 8)));
        // Reached within 5 m. Between Range and 5 m the count grows from CountFar towards this.
        FirefliesCountNear = config.Bind("Fireflies", "CountNear", 8, new ConfigDescription("Fireflies around a piece of luggage within 5 metres of it.", new AcceptableValueRange<int>(0, 8)));
        // Brightness of each firefly glow; 0 turns the fireflies off.
        FirefliesBrightness = config.Bind("Fireflies", "Brightness", 2.2f, new ConfigDescription("Brightness of each firefly's glow. 0 turns them off.", new AcceptableValueRange<float>(0f, 10f)));
        // Size in metres up to 12 m away. Beyond that the glow grows with distance so it stays a
        // few pixels wide.
        FirefliesSize = config.Bind("Fireflies", "Size", 0.15f, new ConfigDescription("Width of one firefly's glow in metres, up to 12 metres away; further away it grows with distance so it stays a few pixels wide.", new AcceptableValueRange<float>(0.01f, 0.5f)));
        // A multiple of the base height. Example: for a half-height of 0.3 m, (0.3 + 0.7) × 3 = 3
        // m.
        FirefliesRiseScale = config.Bind("Fireflies", "RiseScale", 3f, new ConfigDescription("How high the fireflies drift above the luggage, as a multiple of the base height (the luggage's half-height plus 0.7 metres).", new AcceptableValueRange<float>(0.5f, 6f)));
        // Full visibility within this angle off the luggage's edge, default 20 degrees.
        FirefliesFullAngle = config.Bind("Fireflies", "FullAngle", 20f, new ConfigDescription("Degrees between the centre of your view and the edge of the luggage within which its fireflies show fully.", new AcceptableValueRange<float>(0f, 45f)));
        // Fades out between FullAngle and this angle, default 20 to 40 degrees. A value at or
        // below FullAngle gives a hard cut.
        FirefliesFadeAngle = config.Bind("Fireflies", "FadeAngle", 40f, new ConfigDescription("Degrees off the luggage at which its fireflies have faded out completely. At or below FullAngle they cut off at FullAngle.", new AcceptableValueRange<float>(0f, 60f)));
        // Fades over the last quarter. The default 150 m starts fading at 112.5 m, and the range
        // cannot exceed 150.
        FirefliesRange = config.Bind("Fireflies", "Range", 150f, new ConfigDescription("Furthest distance in metres at which fireflies show; they fade out over the last quarter.", new AcceptableValueRange<float>(5f, 150f)));

        // Local and visual only. Needs DarknessEnabled.
        HazardGlowEnabled = config.Bind("HazardGlow", "Enabled", true, "While Darkness is on, spore and poison clouds glow faintly on their own so they can be seen from afar in the dark. Visual only: the glow lights nothing and does not count as light for fear or the stalker. Local to each player.");
        HazardGlowSporeColor = config.Bind("HazardGlow", "SporeColor", new Color(1f, 0.15f, 0.35f), "Hue of the glow of spore clouds (crimson, like the spores themselves).");
        HazardGlowPoisonColor = config.Bind("HazardGlow", "PoisonColor", new Color(0.45f, 1f, 0.3f), "Hue of the glow of poison clouds.");
        // Multiplied by the cloud's own fading; 0 hides the clouds in the dark, and the top of the
        // range is 4.
        HazardGlowBrightness = config.Bind("HazardGlow", "Brightness", 0.6f, new ConfigDescription("Strength of the glow, multiplied by the cloud's own fading. 0 makes the clouds vanish in the dark.", new AcceptableValueRange<float>(0f, 4f)));

        // Runs after every Bind above, so the instance passed as this already holds all of its
        // entries and none are null.
        ConfigMigration.Run(config, this);
    }
}
