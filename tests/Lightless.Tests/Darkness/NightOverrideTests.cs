/*
 * Checks the forced night. At noon on the island the sun and lens flare go out, and the moon takes
 * a set intensity, colour and angle. The sky and ambient shader globals drop, and everything is
 * handed back when the mod unloads or darkness is switched off. At the airport darkness follows
 * its own setting, and special day zone lights are zeroed along with it. BakedLight sets the
 * globals first, so the restore can be checked against known values.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class DarknessNightOverrideTests : ModRun
{
    /// <summary>
    /// These are global shader property IDs, read back through Shader.GetGlobal* to see what the
    /// mod wrote.
    /// </summary>
    static readonly int Brightness = Shader.PropertyToID("_Brightness");
    static readonly int AmbienceStrength = Shader.PropertyToID("_AmbienceStrength");
    static readonly int SkyTop = Shader.PropertyToID("SkyTopColor");

    /// <summary>
    /// Compares the three colour channels to three decimal places and ignores alpha.
    /// </summary>
    static void AssertColor(Color expected, Color actual)
    {
        Assert.Equal(expected.r, actual.r, 3);
        Assert.Equal(expected.g, actual.g, 3);
        Assert.Equal(expected.b, actual.b, 3);
    }

    // The scene's baked lighting, as the game's level would set it.
    static void BakedLight()
    {
        Shader.SetGlobalFloat(Brightness, 1f);
        Shader.SetGlobalFloat(AmbienceStrength, 0.8f);
    }

    /// <summary>
    /// Builds a special day manager holding one zone whose light has the given intensity, so that
    /// zeroing the light and restoring it can both be checked.
    /// </summary>
    static Light SpecialDayLight(float intensity)
    {
        var manager = new GameObject("SpecialDayManager").AddComponent<SpecialDayManager>();
        var zone = new GameObject("Zone").AddComponent<SpecialDayZone>();
        zone.specialLight = zone.gameObject.AddComponent<Light>();
        zone.specialLight.intensity = intensity;
        manager.zones.Add(zone);
        return zone.specialLight;
    }

    [Fact]
    public void NoonOnTheIslandIsNightUntilTheModStops()
    {
        GameScene.Island(hour: 12f);
        BakedLight();
        var dayNight = GameScene.DayNight;

        Load();
        Frames(2);

        Assert.False(dayNight.sun.enabled);
        Assert.Equal(0f, dayNight.lensFlare.intensity);
        Assert.True(dayNight.moon.enabled);
        Assert.Equal(0.08f, dayNight.moon.intensity, 4);
        AssertColor(new Color(0.55f, 0.65f, 1f), dayNight.moon.color);
        // The moon's rotation must be within a tenth of a degree of a fixed rotation, even though
        // the scene is set to noon.
        Assert.True(Quaternion.Angle(Quaternion.Euler(50f, 30f, 0f), dayNight.moon.transform.rotation) < 0.1f);
        AssertColor(new Color(0.01f, 0.01f, 0.03f), Shader.GetGlobalColor(SkyTop));
        Assert.Equal(0f, Shader.GetGlobalFloat(Brightness));
        Assert.Equal(0f, Shader.GetGlobalFloat(AmbienceStrength));
        // The ambient light becomes a faint blue rather than black.
        AssertColor(new Color(0.02f, 0.025f, 0.04f), RenderSettings.ambientLight);

        Unload();
        Frames(1);

        Assert.True(dayNight.sun.enabled);
        Assert.Equal(1f, dayNight.lensFlare.intensity);
        Assert.Equal(1f, Shader.GetGlobalFloat(Brightness));
        Assert.Equal(0.8f, Shader.GetGlobalFloat(AmbienceStrength));
        // After unload the ambient light matches the day-night script's dayAmbient colour.
        AssertColor(dayNight.dayAmbient, RenderSettings.ambientLight);
    }

    [Fact]
    public void SwitchingDarknessOffMidRunGivesTheDayBack()
    {
        GameScene.Island(hour: 12f);
        BakedLight();
        Load();
        Frames(2);

        Plugin.Settings.DarknessEnabled.Value = false;
        Frames(2);

        Assert.True(GameScene.DayNight.sun.enabled);
        Assert.Equal(1f, Shader.GetGlobalFloat(Brightness));
        AssertColor(GameScene.DayNight.dayAmbient, RenderSettings.ambientLight);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheAirportIsDarkOnlyWhileItsSettingIsOn(bool airportEnabled)
    {
        File.WriteAllText(ConfigFile, $"[Airport]\nEnabled = {(airportEnabled ? "true" : "false")}\n");
        GameScene.Airport();
        BakedLight();
        var special = SpecialDayLight(3f);

        Load();
        Frames(2);

        // The sun is disabled exactly when the airport is darkened.
        Assert.Equal(!airportEnabled, GameScene.DayNight.sun.enabled);
        Assert.Equal(airportEnabled ? 0f : 3f, special.intensity);
        // The airport keeps its Brightness share (0.05) of the baked light.
        Assert.Equal(airportEnabled ? 0.05f : 1f, Shader.GetGlobalFloat(Brightness), 4);

        Unload();
        Frames(1);

        Assert.Equal(3f, special.intensity);
        Assert.True(GameScene.DayNight.sun.enabled);
        Assert.Equal(1f, Shader.GetGlobalFloat(Brightness));
    }
}
