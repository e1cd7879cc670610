/*
 * Tests the mod's airport darkness through full runs: each test builds the airport scene, calls
 * Load, advances time with Seconds and finds the mod's objects by their holder names. Four lamps
 * are expected to fade in to 1.25, to fade out and switch off once the airport setting is cleared,
 * and not to appear when the config or the darkness is off. A looping drone is expected to play
 * through the scene's SFX mixer group until the scout has left, and Unload must take both lamps
 * and drone away.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace Lightless.Tests;

public class DarknessAirportTests : ModRun
{
    static Light[] Lamps()
    {
        var holder = GameObject.Find("Lightless.AirportLamps");
        // A missing holder gives an empty array, so Assert.Empty passes after Unload instead of
        // failing on null.
        return holder != null ? holder.GetComponentsInChildren<Light>(true) : [];
    }

    static AudioSource Drone()
    {
        var holder = GameObject.Find("Lightless.AirportDrone");
        return holder != null ? holder.GetComponent<AudioSource>() : null;
    }

    [Fact]
    public void TheDarkHallGetsWarmLampsAroundTheKioskThatFadeInAndGoOnStop()
    {
        GameScene.Airport();
        Load();
        Seconds(0.5f);

        var lamps = Lamps();
        Assert.Equal(4, lamps.Length);
        Assert.Equal(new Vector3(-6f, 3.2f, 4f), lamps[0].transform.position);
        Assert.Equal(10f, lamps[0].range);
        Assert.InRange(lamps[0].intensity, 0.5f, 0.7f); // halfway to 2.5 × LampIntensity 0.5
        Seconds(1f);
        // After 1.5 s in all, every lamp is expected at 2.5 × 0.5 = 1.25, to three decimals.
        Assert.All(lamps, lamp => Assert.Equal(1.25f, lamp.intensity, 3));

        Unload();
        Assert.Empty(Lamps());
    }

    [Fact]
    public void TheLampsFadeOutOnceTheAirportIsNoLongerDark()
    {
        GameScene.Airport();
        Load();
        Seconds(1.5f);

        Plugin.Settings.AirportEnabled.Value = false;
        Seconds(1.1f);

        Assert.All(Lamps(), lamp => Assert.False(lamp.enabled));
        Assert.All(Lamps(), lamp => Assert.Equal(0f, lamp.intensity));
    }

    [Theory]
    [InlineData("[Airport]\nEnabled = false\n")]
    [InlineData("[Airport]\nLampIntensity = 0\nDroneVolume = 0\n")]
    [InlineData("[Darkness]\nEnabled = false\n")]
    public void NoLampsNorDroneWhenTheAirportStaysLitOrTheyAreTurnedOff(string config)
    {
        // Written before Load, so the mod starts from this config.
        File.WriteAllText(ConfigFile, config);
        GameScene.Airport();
        Load();
        Seconds(1.5f);

        Assert.Empty(Lamps());
        Assert.Null(Drone());
    }

    [Fact]
    public void ALowDroneFadesInThroughTheSfxMixerAndStopsOnceTheAirportIsLit()
    {
        GameScene.Airport();
        var sfx = new AudioMixerGroup { name = "SFX" };
        SFX_Player.instance.defaultMixerGroup = sfx;
        Load();
        Seconds(2f);

        var drone = Drone();
        Assert.NotNull(drone);
        Assert.True(drone.isPlaying);
        Assert.True(drone.loop);
        Assert.Same(sfx, drone.outputAudioMixerGroup);
        Assert.Equal(0.35f * 0.5f, drone.volume, 2); // DroneVolume × half of a 4 s fade

        GameHandler.IsOnIsland = true; // departed: the airport darkness ends
        Seconds(2.1f);
        Assert.False(drone.isPlaying);

        Unload();
        Assert.Null(Drone());
    }
}
