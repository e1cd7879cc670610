/*
 * Checks the light a lit flare casts and its smoke plume, first in a running island scene and then
 * through the pure rules behind them. The scene tests place flares with the shared run helpers,
 * step frames or seconds, and read the light back through LightOf, which gives null once a flare
 * casts no light. The theories pin FlareRules.Strength, the fade factor that scales both range and
 * intensity. They also pin FlarePlacement, which decides which way and how far a resting flare's
 * light is lifted off the surface it lies on.
 */
using System.Collections.Generic;
using Lightless.Lighting;
using UnityEngine;
using Xunit;
using NVector3 = System.Numerics.Vector3;

namespace Lightless.Tests;

public class FlaresLightTests : FlaresRun
{
    [Fact]
    public void LitFlareShinesAFlickeringLightInItsHue()
    {
        StartIsland();
        var lit = GroundFlare(new Vector3(2f, 0f, 0f), lit: true, new Color(0.5f, 0f, 0f));
        var unlit = GroundFlare(new Vector3(4f, 0f, 0f), lit: false);

        // Intensities go into a set, so only distinct values count; ten samples three frames apart
        // give at most ten, and more than five distinct ones show the flicker.
        var intensities = new HashSet<float>();
        for (var i = 0; i < 10; i++)
        {
            Frames(3);
            intensities.Add(LightOf(lit).intensity);
        }

        var light = LightOf(lit);
        Assert.Equal(LightType.Point, light.type);
        // Dark red shines full red: the flare's hue at full value.
        Assert.Equal(new Color(1f, 0f, 0f), light.color);
        Assert.Equal(20f, light.range, 3);
        // Every sample must stay within 25 % either side of 24, while the range holds at 20 m with
        // no settings written.
        Assert.All(intensities, value => Assert.InRange(value, 24f * 0.75f, 24f * 1.25f));
        Assert.True(intensities.Count > 5, "the light flickers");
        Assert.Null(LightOf(unlit));
    }

    [Fact]
    public void BurningOutShrinksTheLightAndFadesTheGlowingPlume()
    {
        // A 4 s burn puts the whole fade into the final second, which keeps the timeline below
        // short.
        StartIsland("[Flare]\nBurnSeconds = 4\n");
        var flare = GroundFlare(new Vector3(2f, 0f, 0f), lit: true);
        var plume = Plume(flare);
        var renderer = plume.GetComponent<ParticleSystemRenderer>();

        Seconds(1f);
        // One second in, the flare is still at full strength: the full 20 m range and the plume's
        // full emission rate of 10.
        Assert.Equal(20f, LightOf(flare).range, 3);
        Assert.Equal(10f, plume.emission.rateOverTimeMultiplier, 3);
        // The plume wears the additive smoke material while the mod watches it.
        Assert.Equal("Lightless.FlareSmoke", renderer.sharedMaterial.name);
        Assert.Equal(2f, renderer.sharedMaterial.GetFloat("_Blend"));
        Assert.Equal((float)UnityEngine.Rendering.BlendMode.One, renderer.sharedMaterial.GetFloat("_DstBlend"));

        // In the last quarter (the last of four seconds) light and plume fade together.
        Seconds(2.5f);
        var light = LightOf(flare);
        // The plume's rate over 10 gives the current strength, and the range must follow 0.4 + 0.6
        // × strength, so a strength of 0.5 gives 20 × 0.7 = 14 m.
        var strength = plume.emission.rateOverTimeMultiplier / 10f;
        Assert.InRange(strength, 0.3f, 0.7f);
        Assert.Equal(20f * (0.4f + 0.6f * strength), light.range, 2);
        Assert.InRange(light.intensity, 0f, 24f * strength * 1.25f);

        // At 4.1 s the burn is over, so the light is gone and the plume has stopped emitting.
        Seconds(0.6f);
        Assert.Null(LightOf(flare));
        Assert.False(plume.isEmitting);
    }

    // Flare, then a block beside it (centre, size), then where its light goes: under a roof it stops
    // 0.3 m short of it; against a wall it goes up and away from it.
    [Theory]
    [InlineData(0f, 0f, 0f, 0f, 2f, 0f, 4f, 1f, 4f, 0f, 1.2f, 0f)]
    [InlineData(0.05f, 1f, 0f, -1f, 1f, 0f, 2f, 4f, 4f, 1.726f, 2.626f, 0f)]
    public void RestingFlaresLightIsLiftedOffTheSurface(float fx, float fy, float fz,
        float bx, float by, float bz, float sx, float sy, float sz, float lx, float ly, float lz)
    {
        StartIsland();
        var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
        block.transform.position = new Vector3(bx, by, bz);
        block.transform.localScale = new Vector3(sx, sy, sz);
        var flare = GroundFlare(new Vector3(fx, fy, fz), lit: true);
        // Kinematic so the flare cannot roll or slide before the light's position is read.
        flare.rig.isKinematic = true;
        Frames(2);

        var at = LightOf(flare).transform.position;
        Assert.Equal(new Vector3(lx, ly, lz), at, (a, b) => (a - b).magnitude < 0.01f);
    }

    [Theory]
    [InlineData(20f, 14f, 1f)]
    [InlineData(20f, 17f, 0.6f)]
    [InlineData(20f, 20f, 0f)]
    [InlineData(60f, 56f, 0.5f)]
    [InlineData(0f, 5000f, 1f)]
    public void StrengthHoldsThenFadesOverTheLastQuarter(float burn, float lit, float strength)
    {
        // At a burn of 20 the last quarter starts at 15 s, so 14 s is still full, and 17 s, with
        // three of the five seconds left, gives 0.6; a zero burn time keeps full strength however
        // long the flare has been lit.
        Assert.Equal(strength, FlareRules.Strength(lit, burn), 4);
    }

    [Theory]
    [InlineData(null, true, 0f, 1f)]
    [InlineData(new[] { 0.3f, 1f, 0f }, true, 0f, 1f)]
    [InlineData(new[] { 1f, 0f, 0f }, false, 0.7071f, 0.7071f)]
    [InlineData(new[] { 0f, -1f, 0f }, false, 0f, -1f)]
    [InlineData(new[] { 0f, 0f, 0f }, true, 0f, 1f)]
    public void LiftGoesUpOnGroundAndAwayFromSlopes(float[] normal, bool ground, float x, float y)
    {
        // A null normal stands for no surface found. The zero-normal row shows a degenerate normal
        // is also treated as ground and lifted straight up, and a +x wall normal lifts halfway
        // between out and up.
        NVector3? n = normal == null ? null : new NVector3(normal[0], normal[1], normal[2]);
        Assert.Equal(ground, FlarePlacement.OnGround(n));
        var lift = FlarePlacement.LiftDirection(n);
        Assert.Equal(x, lift.X, 3);
        Assert.Equal(y, lift.Y, 3);
    }

    [Theory]
    [InlineData(2f, null, 2f)]
    [InlineData(2f, 1.5f, 1.2f)]
    [InlineData(2f, 0.2f, 0f)]
    [InlineData(-1f, null, 0f)]
    public void LiftStopsShortOfWhatIsAbove(float lift, float? blockedAt, float distance)
    {
        // The lift stops 0.3 m short of an obstacle, so a blocker at 1.5 gives 1.2, and one at 0.2
        // clamps to 0; a negative lift is clamped to 0 as well.
        Assert.Equal(distance, FlarePlacement.LiftDistance(lift, blockedAt), 4);
    }
}
