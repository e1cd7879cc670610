/*
 * Scene tests for the fear driver. Each test loads a scout in darkness through the FearScene base
 * and advances simulated time with Run or Frames. It then reads the shared Meter, its Tier and the
 * Logged lines. Together the tests cover how light and a summoned stalker steer the rate, which
 * scout states keep the driver inactive, and how only the local scout's revive resets the meter.
 */
using Lightless.Fear;
using Lightless.Stalker;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class FearDriverTests : FearScene
{
    [Fact]
    public void FearRisesInTheDarkAndFallsInLight()
    {
        LoadInTheDark();
        var lantern = GameScene.Hold(Scout, GameItems.Lantern).GetComponent<Lantern>();

        // Two seconds of darkness at 0.2 a second give 0.4. That is past the Uneasy threshold, so
        // the tier change is logged.
        Run(2f);
        Assert.InRange(Meter.Value, 0.39f, 0.41f);                 // 1/5 a second at SecondsToMax 5
        Assert.Equal(FearTier.Uneasy, Meter.Tier);
        Assert.Contains(Logged, line => line.StartsWith("Info: Fear: tier Calm -> Uneasy"));

        // Lighting the held lantern turns the rise into a fall. One second later the meter is 0.4
        // less about 0.067, roughly 0.333.
        lantern.lit = true;
        Run(1f);
        Assert.InRange(Meter.Value, 0.3f, 0.37f);                  // about 1/15 a second back down
    }

    [Fact]
    public void FearClimbsFasterWithTheStalkerOutNearby()
    {
        LoadInTheDark(stalker: true);
        // A 60 m radius keeps the summoned stalker counted as near. The one-off notice and
        // close-call jumps are zeroed, so only the faster climb rate shows in the comparison.
        Plugin.Settings.StalkerNearFearRadius.Value = 60f;
        Plugin.Settings.StalkerNoticeFear.Value = 0f;
        Plugin.Settings.StalkerCloseCallFear.Value = 0f;
        Run(0.5f);
        float alone = Meter.Value;

        Assert.StartsWith("appearing", StalkerBrain.Summon());
        // One frame lets the summon take effect. Because before is read after that frame, the
        // frame's own rise stays out of the compared half second.
        Frames(1);
        Assert.True(StalkerBrain.IsOut);
        float before = Meter.Value;
        Run(0.5f);

        Assert.InRange(alone, 0.09f, 0.11f);
        Assert.True(Meter.Value - before > 2.5f * alone, $"rose {Meter.Value - before} against {alone} alone");
    }

    [Theory]
    [InlineData("passed out")]
    [InlineData("ghost")]
    [InlineData("spectating")]
    [InlineData("off the island")]
    public void NoFearBuildsWhenTheScoutCannotFeelIt(string state)
    {
        LoadInTheDark();
        switch (state)
        {
            case "passed out": Scout.data.passedOut = true; break;
            case "ghost": Scout.IsGhost = true; break;
            case "spectating": new GameObject("CameraMovement").AddComponent<MainCameraMovement>().isSpectating = true; break;
            case "off the island": GameHandler.IsOnIsland = false; break;
        }

        Run(1f);

        Assert.False(FearDriver.Active);
        Assert.Equal(0f, Meter.Value);
    }

    [Fact]
    public void ReviveOfTheLocalScoutCalmsTheMeter()
    {
        LoadInTheDark();
        var other = GameScene.Scout("Other", new Vector3(3f, 0f, 0f));
        Run(2f);

        other.RPCA_ReviveAtPosition(other.transform.position, false, 0);
        Assert.True(Meter.Value > 0.35f);                           // someone else's revive leaves it

        Scout.RPCA_ReviveAtPosition(Vector3.zero, false, 0);
        Assert.Equal(0f, Meter.Value);
        Assert.Equal(FearTier.Calm, Meter.Tier);
        Assert.Contains("Info: Fear: reset (revived)", Logged);
    }
}
