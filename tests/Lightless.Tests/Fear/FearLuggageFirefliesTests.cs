/*
 * Tests for the firefly swarm over unopened luggage. Scene tests place the luggage ahead of the
 * camera and read one frame of draws for count, position, glow and layer. The FireflyRules tests
 * check each gate, count, fade and wander formula on its own.
 */
using System.Linq;
using Lightless.Fireflies;
using Lightless.Stalker;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class FearLuggageFirefliesTests : FearScene
{
    static readonly Vector3 Centre = new(0f, 0.4f, 5f);          // 8.1 m ahead of the view

    [Fact]
    public void UnopenedLuggageGetsABlinkingWanderingSwarm()
    {
        LoadInTheDark();
        GameScene.Luggage(Centre);
        // A second and a half lets the swarm fade in almost fully before the first frame of draws
        // is read.
        Run(1.5f);

        var first = OneFrameOfDraws();
        Assert.Equal(8, first.Count);                              // CountNear at 8 m of a 150 m range
        foreach (var fly in first)
        {
            var offset = fly.matrix.GetPosition() - Centre;
            Assert.InRange(new Vector2(offset.x, offset.z).magnitude, 0f, 0.96f);   // orbit of radius 0.5 + 0.35, breathing and wobbling
            Assert.InRange(offset.y, -0.83f, 3.31f);                                // -0.25 to 1 of the rise 1.1 × 3
            var glow = fly.properties.GetColor("_BaseColor");
            Assert.InRange(glow.a, 0.95f, 1f);                                     // faded in over 0.45 s
            Assert.InRange(glow.g, 2.2f * 0.2f - 0.01f, 2.2f + 0.01f);              // brightness × blink 0.2..1
            Assert.Equal(LayerMask.NameToLayer("TransparentFX"), fly.layer);
        }

        Run(1f);
        var later = OneFrameOfDraws();
        Assert.All(first.Zip(later), pair => Assert.NotEqual(pair.First.matrix.GetPosition(), pair.Second.matrix.GetPosition()));
        // Blinking changes the colour of at least one fly within a second, while every fly's
        // position changes.
        Assert.Contains(first.Zip(later), pair => pair.First.properties.GetColor("_BaseColor") != pair.Second.properties.GetColor("_BaseColor"));
    }

    [Theory]
    [InlineData("looked away")]
    [InlineData("opened")]
    [InlineData("stalker near")]
    [InlineData("turned off")]
    public void TheSwarmGoesOut(string cause)
    {
        LoadInTheDark(stalker: cause == "stalker near");
        var luggage = GameScene.Luggage(Centre);
        Run(1.5f);
        Assert.NotEmpty(OneFrameOfDraws());

        switch (cause)
        {
            // Turning the camera 180° puts the luggage behind the view, outside the angle gate.
            case "looked away": MainCamera.instance.transform.rotation = Quaternion.Euler(0f, 180f, 0f); break;
            case "opened": luggage.OpenLuggage(); break;
            case "stalker near":
                Plugin.Settings.StalkerFlickerRadius.Value = 60f;
                Assert.StartsWith("appearing", StalkerBrain.Summon());
                break;
            case "turned off": Plugin.Settings.FirefliesEnabled.Value = false; break;
        }
        // Two seconds let the fade out finish, so no draws remain.
        Run(2f);

        Assert.Empty(OneFrameOfDraws());
    }

    [Theory]
    [InlineData(50f, 2f, 1f, 20f)]                                 // asin(1/2) = 30° of luggage
    [InlineData(10f, 0.5f, 1f, 0f)]                                // inside it
    public void AnglesCountFromTheLuggagesEdge(float angle, float distance, float radius, float offEdge)
    {
        // Subtracts the angle the luggage itself covers. At distance 2 and radius 1 that is
        // asin(1/2) = 30°, leaving 20° of the 50°. A view point inside the radius gives 0.
        Assert.Equal(offEdge, FireflyRules.AngleOffEdge(angle, distance, radius), 3);
    }

    [Theory]
    [InlineData(30f, 20f, 40f, 0.5f)]
    [InlineData(40f, 20f, 40f, 0f)]
    [InlineData(25f, 20f, 20f, 0f)]                                // fade at or below full: a hard cut
    public void TheAngleGateFadesBetweenFullAndFade(float angle, float full, float fade, float gate)
    {
        // Visibility falls linearly from the full angle to zero at the fade angle. 30° is halfway
        // from 20° to 40°, so the gate is 0.5.
        Assert.Equal(gate, FireflyRules.AngleGate(angle, full, fade), 3);
    }

    [Theory]
    [InlineData(17.5f, 20f, 0.5f)]
    [InlineData(20f, 20f, 0f)]
    [InlineData(1f, 0f, 0f)]
    public void TheDistanceGateFadesOverTheLastQuarter(float distance, float range, float gate)
    {
        // The fade covers the last quarter of a range of 20, from 15 to 20. At 17.5, halfway
        // through, the gate is 0.5. A zero range gives 0.
        Assert.Equal(gate, FireflyRules.DistanceGate(distance, range), 3);
    }

    [Theory]
    [InlineData(3f, 25f, 2, 8, 8)]
    [InlineData(15f, 25f, 2, 8, 5)]
    [InlineData(30f, 25f, 2, 8, 2)]
    [InlineData(10f, 4f, 2, 8, 8)]                                 // a range within the gather distance
    [InlineData(3f, 25f, 2, 12, 8)]                                // at most eight
    public void MoreGatherAsYouApproach(float distance, float range, int far, int near, int count)
    {
        // At 15 m, five is halfway between the far count of 2 and the near count of 8. Beyond the
        // range the far count holds, and a near count of 12 is capped at eight.
        Assert.Equal(count, FireflyRules.CountAt(distance, range, far, near));
    }

    [Theory]
    [InlineData(5f, 15f, 0f)]
    [InlineData(15f, 15f, 1f)]
    [InlineData(float.NaN, 15f, 1f)]
    [InlineData(5f, 0f, 1f)]
    public void TheStalkerDarkensTheSwarmWithinItsRadius(float distance, float radius, float gate)
    {
        // The stalker gate is 0 strictly inside the radius. It is 1 at the radius, when there is
        // no stalker (NaN), or when the radius is 0. With the other gates open, Visibility returns
        // the same value, and setting the flag to true forces zero.
        Assert.Equal(gate, FireflyRules.StalkerGate(distance, radius));
        var sight = new FireflySight(0f, 5f, 0.5f, distance, false, 20f, 40f, 150f, radius);
        Assert.Equal(gate, FireflyRules.Visibility(sight));
        Assert.Equal(0f, FireflyRules.Visibility(new FireflySight(0f, 5f, 0.5f, distance, true, 20f, 40f, 150f, radius)));
    }

    [Theory]
    [InlineData(0f, 1f, 0.45f, 0.632f)]                            // in over 0.45 s
    [InlineData(1f, 0f, 0.3f, 0.368f)]                             // out over 0.3 s
    [InlineData(0.9995f, 1f, 0.01f, 1f)]                           // settles within a thousandth
    public void TheSwarmFadesExponentially(float current, float target, float dt, float next)
    {
        // The rows fit a step of 1 − e^(−dt/τ), with τ 0.45 fading in and 0.3 fading out. One full
        // τ moves 0.632 of the way in and leaves 0.368 on the way out. A gap under a thousandth
        // snaps to the target.
        Assert.Equal(next, FireflyRules.Fade(current, target, dt), 3);
    }

    [Fact]
    public void EachFlyWandersAndBlinksOnItsOwnSeededPath()
    {
        // Samples twenty seconds in 0.37 s steps. Each sample must stay in range and repeat
        // exactly for the same time, seed and index, and a different index must give a different
        // path.
        for (double time = 0; time < 20; time += 0.37)
        {
            float blink = FireflyRules.Blink(time, 42, 3);
            Assert.InRange(blink, 0.2f, 1f);
            var (x, y, z) = FireflyRules.Wander(time, 42, 3, 1f, 2f);
            Assert.InRange(new Vector2(x, z).magnitude, 0.48f, 1.12f);             // breathing 0.6..1 of the orbit, ±0.12 wobble
            Assert.InRange(y, -0.5f, 2f);
            Assert.Equal((x, y, z), FireflyRules.Wander(time, 42, 3, 1f, 2f));
        }
        Assert.NotEqual(FireflyRules.Wander(5, 42, 3, 1f, 2f), FireflyRules.Wander(5, 42, 4, 1f, 2f));
    }
}
