using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lightless.Darkness;

// Darkness main-light layer, dialled from DarknessDirector.
//
// Writes a dim night sky, turns the sun off, shows a pale moon, scales the
// baked-lighting globals and overrides the ambient light. Everything is
// reverted to the game's state the moment DARKNESS is off or there's nothing
// to dim.
internal static class NightOverride
{
    private const string AirportSceneName = "Airport";
    private const float AirportAmbientShare = 0.3f;

    private static readonly BakedGlobal[] BakedGlobals =
    [
        new BakedGlobal("_Brightness"),
        new BakedGlobal("_AmbienceStrength"),
        new BakedGlobal("_AmbienceMin"),
    ];

    // Borrow the moon's transform for pitch/yaw while writing, hand the
    // rotation back on revert.
    private static DayNightManager? _moonOwner;
    private static Quaternion _moonLocalRotation;

    // Special-day zone lights and their intensity before we dimmed them.
    private static readonly Dictionary<Light, float> DimmedSpecialLights = [];

    private static bool _ambientOverriding;
    private static Color _ambientVanilla;
    private static Color _ambientWritten;

    // Per property, independently: a foreign writer's value is recaptured as
    // the vanilla value, and our restore only hands back a value we wrote.
    private sealed class BakedGlobal
    {
        private readonly int _id;
        private float _vanilla;
        private float _written;
        private bool _overriding;

        public BakedGlobal(string name) => _id = Shader.PropertyToID(name);

        public void Apply(float scale)
        {
            float current = Shader.GetGlobalFloat(_id);
            // Keeping the old vanilla while our value is still in place stops the scale
            // compounding. For example, vanilla 1.0 at scale 0.2 writes 0.2, and the next frame
            // reads 0.2, finds a match and writes 0.2 again rather than 0.04.
            if (!_overriding || current != _written) _vanilla = current;
            _written = _vanilla * scale;
            _overriding = true;
            Shader.SetGlobalFloat(_id, _written);
        }

        public void Restore()
        {
            if (!_overriding) return;
            _overriding = false;
            // If something else wrote the global since, its value is left in place.
            if (Shader.GetGlobalFloat(_id) == _written)
                Shader.SetGlobalFloat(_id, _vanilla);
        }
    }

    private static bool OnIsland => Plugin.Settings.DarknessEnabled.Value && GameHandler.IsOnIsland;

    // The same darkness, applied in the airport when its own toggle is on.
    public static bool AirportDark => Plugin.Settings.DarknessEnabled.Value
        && Plugin.Settings.AirportEnabled.Value && InAirport;

    // The island takes precedence over the active scene's name.
    public static bool InAirport => !GameHandler.IsOnIsland
        && SceneManager.GetActiveScene().name == AirportSceneName;

    private static bool Active => OnIsland || AirportDark;

    // Called right after the game's own day/night update each frame, so our
    // writes win the frame.
    public static void ApplyDayNight(DayNightManager dayNight)
    {
        // Restore can run every inactive frame because each part only acts on state it still
        // holds.
        if (!Active) { Restore(); return; }

        bool onIsland = OnIsland;
        Settings settings = Plugin.Settings;

        // Dim night gradient and night flags; the sun always goes.
        Shader.SetGlobalColor(SkyTopColor, Opaque(settings.SkyTopTint.Value * settings.SkyBrightness.Value));
        Shader.SetGlobalColor(SkyMidColor, Opaque(settings.SkyMidTint.Value * settings.SkyBrightness.Value));
        Shader.SetGlobalColor(SkyBottomColor, Opaque(settings.SkyBottomTint.Value * settings.SkyBrightness.Value));
        Shader.SetGlobalFloat(TimeOfDay, 0f);
        Shader.SetGlobalFloat(IsDay, 0f);
        Shader.SetGlobalInt(IsDayReal, 0);
        dayNight.sun.enabled = false;
        dayNight.lensFlare.intensity = 0f;

        Light moon = dayNight.moon;
        // The rotation is captured once per manager, so a new DayNightManager has its moon
        // rotation recorded before it is turned.
        if (_moonOwner != dayNight)
        {
            _moonOwner = dayNight;
            _moonLocalRotation = moon.transform.localRotation;
        }
        moon.enabled = true;
        moon.intensity = settings.MoonIntensity.Value;
        moon.color = Opaque(settings.MoonColor.Value);
        // World rotation is set here, while Restore hands back the local rotation captured above.
        moon.transform.rotation = Quaternion.Euler(settings.MoonPitch.Value, settings.MoonYaw.Value, 0f);

        // Off the island, reassert the dimmed special-day lights every frame.
        if (!onIsland)
            DimSpecialLights();

        // Baked lightmaps don't respond to RenderSettings.ambientLight, so
        // their shader globals are scaled directly.
        float bakedScale = onIsland
            ? settings.BakedLightScale.Value
            : settings.AirportBrightness.Value;
        foreach (BakedGlobal global in BakedGlobals)
            global.Apply(bakedScale);
    }

    public static void ApplyAmbient()
    {
        // This only writes; reverting is left to Restore.
        if (!Active) return;

        Color vanilla = RenderSettings.ambientLight;
        // Same rule as BakedGlobal: a value that differs from our last write becomes the new
        // vanilla.
        if (!_ambientOverriding || vanilla != _ambientWritten)
            _ambientVanilla = vanilla;

        // Off the island a share of the scene's own ambience is kept on top
        // of the configured night ambient.
        Settings settings = Plugin.Settings;
        Color target = settings.AmbientColor.Value * settings.AmbientBrightness.Value;
        if (!OnIsland)
            target += _ambientVanilla * (settings.AirportBrightness.Value * AirportAmbientShare);
        _ambientWritten = Opaque(target);
        _ambientOverriding = true;
        RenderSettings.ambientLight = _ambientWritten;
    }

    public static void Restore()
    {
        // Handed back only if our color is still in place.
        if (_ambientOverriding && RenderSettings.ambientLight == _ambientWritten)
            RenderSettings.ambientLight = _ambientVanilla;
        _ambientOverriding = false;

        foreach (BakedGlobal global in BakedGlobals)
            global.Restore();

        // A destroyed manager compares equal to null here, so its moon is not touched.
        if (_moonOwner != null)
            _moonOwner.moon.transform.localRotation = _moonLocalRotation;
        _moonOwner = null;

        foreach (KeyValuePair<Light, float> entry in DimmedSpecialLights)
        {
            Light original = entry.Key;
            float intensity = entry.Value;
            if (original != null)
                original.intensity = intensity;
        }
        DimmedSpecialLights.Clear();
    }

    private static void DimSpecialLights()
    {
        SpecialDayManager? specialDay = SpecialDayManager.instance;
        if (specialDay == null || specialDay.zones == null) return;

        foreach (SpecialDayZone zone in specialDay.zones)
        {
            Light? light = zone != null ? zone.specialLight : null;
            if (light == null) continue;
            // Capture the intensity once (first dim) so Restore can hand it
            // back, then hold the light at zero.
            if (!DimmedSpecialLights.ContainsKey(light))
                DimmedSpecialLights.Add(light, light.intensity);
            light.intensity = 0f;
        }
    }

    // Shader.SetGlobalColor keeps alpha; every color we write is forced
    // fully opaque.
    private static Color Opaque(Color color) => new Color(color.r, color.g, color.b, 1f);

    private static readonly int SkyTopColor = Shader.PropertyToID("SkyTopColor");
    private static readonly int SkyMidColor = Shader.PropertyToID("SkyMidColor");
    private static readonly int SkyBottomColor = Shader.PropertyToID("SkyBottomColor");
    private static readonly int TimeOfDay = Shader.PropertyToID("_TimeOfDay");
    private static readonly int IsDay = Shader.PropertyToID("IsDay");
    private static readonly int IsDayReal = Shader.PropertyToID("IsDayReal");
}
