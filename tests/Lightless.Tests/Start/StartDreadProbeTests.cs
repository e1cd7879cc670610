using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Lightless.Dread;
using Lightless.Lighting;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

/// <summary>The dread and flicker console commands, each called after the plug-in has started on the night island.</summary>
public class StartDreadProbeTests : StartRun
{
    /// <summary>
    /// Probe replies and spawn positions are measured against the main game camera.
    /// </summary>
    Transform Camera => MainCamera.instance.cam.transform;

    /// <summary>
    /// Optional config is written before loading; 30 frames let the plug-in settle before any probe
    /// runs.
    /// </summary>
    void Started(string config = null)
    {
        if (config != null) WriteConfig(config);
        Night();
        Load();
        Frames(30);
    }

    /// <summary>
    /// Parses the first capture group with invariant culture, so "." is the decimal separator; a
    /// pattern that fails to match leaves an empty string, which float.Parse rejects.
    /// </summary>
    static float Number(string text, string pattern) =>
        float.Parse(Regex.Match(text, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void EyesSpawnShowsAPairThatDismissCloses()
    {
        Started();

        var reply = DreadEyesProbe.Spawn();
        Assert.StartsWith("eyes at (", reply);
        var eyes = Named("Lightless.DreadEyes");
        // The distance in the reply must match the real camera-to-eyes distance to one decimal
        // place.
        Assert.Equal(Number(reply, @"([\d.]+) m away"), Vector3.Distance(Camera.position, eyes.transform.position), 1);
        Assert.StartsWith("Opening, age 0.0 s", DreadEyesProbe.Status());
        // Blend names are matched without case, "opaque" giving Opaque; an unknown name lists the
        // choices and leaves the blend as it was.
        Assert.Equal("blend Opaque", DreadEyesProbe.Blend("opaque"));
        Assert.Equal("unknown blend 'glitter', use Additive, Alpha or Opaque", DreadEyesProbe.Blend("glitter"));
        Assert.EndsWith("blend Opaque", DreadEyesProbe.Status());

        Assert.Equal("closing", DreadEyesProbe.Dismiss());
        Seconds(1.5f);

        // Unity's overloaded == reports the closed pair's destroyed object as null.
        Assert.True(eyes == null);
        Assert.StartsWith("no pair;", DreadEyesProbe.Status());
        Assert.Equal("no pair showing", DreadEyesProbe.Dismiss());
    }

    [Fact]
    public void EyesSpawnAtPutsThePairAtTheBearingAndDistanceAndKeepsItWhenThereIsNoGround()
    {
        Started();

        // Camera at (0, 1.6, -3) looking north: 25 m at 30 degrees to the right, 1 m above the ground.
        Assert.StartsWith("eyes at (12.5, 1.0, 18.7), 25.0 m away, bearing +30 deg", DreadEyesProbe.SpawnAt(25f, 30f));
        var eyes = Named("Lightless.DreadEyes");
        // 25 × sin 30° = 12.5 across and 25 × cos 30° ≈ 21.65 ahead; from z = −3 that gives z =
        // 18.65.
        Assert.Equal(new Vector3(12.5f, 1f, 18.65f), eyes.transform.position, new Close(0.01f));

        // With no ground 150 m ahead the spawn is refused, and the pair already showing stays.
        Assert.Equal("no pair: no ground there", DreadEyesProbe.SpawnAt(150f, 0f));
        Frames(1);
        Assert.True(eyes != null);
    }

    [Fact]
    public void EyesSpawnOnWallUsesACliffFaceInView()
    {
        Started();
        Assert.Equal("no pair: no dark ground in range", DreadEyesProbe.SpawnOnWall());
        // A 60 m wide, 12 m tall, 1 m deep cube centred 20 m ahead stands in for a cliff.
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.transform.position = new Vector3(0f, 5f, 20f);
        wall.transform.localScale = new Vector3(60f, 12f, 1f);

        Assert.Contains("on a cliff face", DreadEyesProbe.SpawnOnWall());

        // On the wall's near face (z 19.5), 0.35 m out from it.
        Assert.Equal(19.15f, Named("Lightless.DreadEyes").transform.position.z, 2);
    }

    [Fact]
    public void SoundsPlayOnceMadeFromADarkSpotAtTheReportedDistance()
    {
        Started();
        // All around dark, so the spot search never depends on how many frames the synthesis took.
        Lantern.lit = false;
        // Waits on real time, up to 60 s, until the status reports the clips are ready, letting
        // frames run between checks.
        var clock = Stopwatch.StartNew();
        while (!DreadSoundsProbe.Status().EndsWith("clips ready") && clock.ElapsedMilliseconds < 60000)
        {
            Frames(1);
            Thread.Sleep(5);
        }

        var reply = DreadSoundsProbe.Play("moan");

        Assert.Matches(@"^Moan at [\d.]+ m, bearing -?\d+° \((left|right)\)$", reply);
        var voice = Assert.Single(Named("Lightless.DreadSounds").GetComponentsInChildren<AudioSource>(),
            s => s.isPlaying && s.clip.name.Contains("Moan"));
        // Only horizontal distance is compared, within 0.6 m of the reported figure.
        var flat = Vector3.Scale(voice.transform.position - Camera.position, new Vector3(1f, 0f, 1f));
        Assert.InRange(flat.magnitude - Number(reply, @"at ([\d.]+) m"), -0.6f, 0.6f);
        Assert.Equal("Unknown kind 'howl': use footsteps, pebbles, breath, whisper, moan or stalkersteps.", DreadSoundsProbe.Play("howl"));
        Assert.Contains("clips ready", DreadSoundsProbe.Status());
    }

    [Fact]
    public void SoundsRefuseAtZeroVolume()
    {
        Started("[Dread]\nSoundVolume = 0\n");

        Assert.Equal("Dread SoundVolume is 0.", DreadSoundsProbe.Play("moan"));
        // At zero volume the probe refuses before ever creating the sounds holder.
        Assert.Null(Named("Lightless.DreadSounds"));
    }

    [Fact]
    public void FuelFlickerDescribesTheShareAndTheDimmingTheHeldLanternGets()
    {
        Started();
        var other = GameScene.Scout("Other", new Vector3(6f, 0f, 4f));
        other.characterName = "Other";
        // A remote scout with no light, used to check the per-player lines of the report.
        other.photonView.Owner = Photon.Pun.PhotonNetwork.AddRemotePlayer(2);
        // Under 5 % the flicker stutters: a dip in about every other short cell.
        Lantern.fuel = 15f;
        var dimmed = false;

        for (var sample = 0; sample < 12; sample++)
        {
            // Twelve samples, seven frames apart, catch the stutter at least once.
            Frames(7);
            var text = FuelFlickerProbe.Describe();
            Assert.StartsWith("enabled=True below=0.2 depth=0.6 onIsland=True inRoom=True", text);
            Assert.Contains("local publishes: held ~0.0", text);
            Assert.Contains("Other: [published: no low light] held no light", text);
            var line = text.Split('\n').Single(l => l.StartsWith("Scout (local): held Lantern lit=True"));
            // The reported share must equal fuel over starting fuel.
            Assert.Equal(Lantern.fuel / Lantern.startingFuel, Number(line, @"share=([\d.]+)"), 3);
            var multiplier = Number(line, @" x([\d.]+) \(fuel");
            // The reported multiplier must be the lantern's actual intensity over its base
            // intensity.
            Assert.Equal(Lantern.lanternLight.intensity / Lantern.lightIntensity, multiplier, 2);
            dimmed |= multiplier < 1f;
        }

        Assert.True(dimmed);
    }

    /// <summary>
    /// Treats vectors within the tolerance as equal; GetHashCode always returns 0 so that
    /// near-equal vectors are never separated by their hash.
    /// </summary>
    sealed class Close(float tolerance) : System.Collections.Generic.IEqualityComparer<Vector3>
    {
        public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) <= tolerance;
        public int GetHashCode(Vector3 v) => 0;
    }
}
