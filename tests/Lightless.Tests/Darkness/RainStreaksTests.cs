/*
 * Checks the rain streak emitter the mod adds for rain storms. It is one particle system named
 * Lightless.RainStreaks that sits 11 above the storm, uses an additive material tinted by
 * RainBrightness, and emits only while the storm's own rain plays. The last two theories test
 * RainRules directly: the emission rate from the storm's strength, and the fall direction leaning
 * with the wind. Storm builds a bare StormVisual with one playing rain particle system.
 */
using System.IO;
using Lightless.Darkness;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class DarknessRainStreaksTests : ModRun
{
    static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

    /// <summary>
    /// The test that passes wind 0.5 expects a rate of 1100, the same value RainRules.Rate gives
    /// for strength 0.5 against a 2200 maximum.
    /// </summary>
    static StormVisual Storm(StormVisual.StormType type, Vector3 position, float wind)
    {
        var visual = new GameObject("Storm").AddComponent<StormVisual>();
        visual.transform.position = position;
        visual.stormType = type;
        visual.windFactor = wind;
        var rain = new GameObject("Rain").AddComponent<ParticleSystem>();
        rain.transform.SetParent(visual.transform, false);
        visual.part = [rain];
        rain.Play();
        return visual;
    }

    static ParticleSystem Streaks()
    {
        // The emitter is found by name, so null after unload shows its holder was destroyed.
        var holder = GameObject.Find("Lightless.RainStreaks");
        return holder != null ? holder.GetComponent<ParticleSystem>() : null;
    }

    [Fact]
    public void ARainStormGetsOneStreakEmitterThatFollowsItAndEmitsOnlyWhileItsRainPlays()
    {
        GameScene.Island();
        var storm = Storm(StormVisual.StormType.Rain, new Vector3(10f, 0f, 5f), wind: 0.5f);

        Load();
        Frames(2);

        var streaks = Streaks();
        Assert.NotNull(streaks);
        Assert.Equal(1100f, streaks.emission.rateOverTime.constant, 1);
        // The emitter sits 11 above the storm, so a storm at (10, 0, 5) puts it at (10, 11, 5).
        Assert.Equal(new Vector3(10f, 11f, 5f), streaks.transform.position);
        var material = streaks.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        Assert.Equal(2f, material.GetFloat("_Blend")); // additive
        Assert.Equal(0.5f * 0.7f, material.GetColor(BaseColor).g, 4); // pale tint times RainBrightness

        storm.transform.position = new Vector3(-4f, 2f, 0f);
        storm.part[0].Stop();
        // After the storm moves and its rain stops, the emitter follows the new position but its
        // rate drops to 0, and the rescan adds no second emitter.
        Seconds(1.1f); // past a rescan: still one emitter

        Assert.Single(System.Array.FindAll(Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None), p => p.name == "Lightless.RainStreaks"));
        Assert.Equal(new Vector3(-4f, 13f, 0f), streaks.transform.position);
        Assert.Equal(0f, streaks.emission.rateOverTime.constant);

        Unload();
        Assert.Null(Streaks());
    }

    [Theory]
    [InlineData(StormVisual.StormType.Snow, "0.5")]
    [InlineData(StormVisual.StormType.Rain, "0")]
    public void NoStreaksForSnowOrWithRainBrightnessZero(StormVisual.StormType type, string brightness)
    {
        File.WriteAllText(ConfigFile, $"[Darkness]\nRainBrightness = {brightness}\n");
        GameScene.Island();
        Storm(type, Vector3.zero, wind: 1f);

        Load();
        Frames(2);

        Assert.Null(Streaks());
    }

    [Theory]
    [InlineData(true, true, 0.01f, 0f)]     // below the minimum strength: nothing, not a trickle
    [InlineData(false, true, 1f, 0f)]      // the storm's rain is not playing
    [InlineData(true, false, 1f, 0f)]      // its renderer is off
    [InlineData(true, true, 0.5f, 1100f)]
    [InlineData(true, true, 3f, 2200f)]    // clamped to the maximum
    public void RateFollowsTheStormStrengthWhileItsRainShows(bool playing, bool rendererOn, float strength, float rate)
    {
        // The rate is 0 when the rain is not playing, when its renderer is off, or when the
        // strength is under the minimum. Otherwise it is the strength times the maximum, capped:
        // 0.5 gives 1100, and 3 is held at 2200.
        Assert.Equal(rate, RainRules.Rate(strength, playing, rendererOn, 2200f), 3);
    }

    [Theory]
    [InlineData(0f, 0f, 1f, 0f, -1f, 0f)]
    [InlineData(1f, 0f, 1f, 0.2425f, -0.9701f, 0f)]
    [InlineData(0f, 1f, 0.5f, 0f, -0.9923f, 0.1240f)]
    [InlineData(1f, 0f, 4f, 0.2425f, -0.9701f, 0f)] // strength is clamped to 1
    public void DropsFallStraightDownOrLeanWithTheWind(float windX, float windZ, float strength, float x, float y, float z)
    {
        // Wind (1, 0) at strength 1 gives the lean (0.25, -1), which normalises to (0.2425,
        // -0.9701). Wind (0, 1) at 0.5 leans 0.125, giving (0, -0.9923, 0.1240).
        var (dx, dy, dz) = RainRules.FallDirection(windX, windZ, strength);
        Assert.Equal(x, dx, 3);
        Assert.Equal(y, dy, 3);
        Assert.Equal(z, dz, 3);
    }
}
