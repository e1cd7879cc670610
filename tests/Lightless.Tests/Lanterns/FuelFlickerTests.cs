/*
 * Tests the low-fuel flicker. A lit lantern whose fuel share drops below a threshold dips its
 * intensity. The local player publishes encoded levels under LowFuelKey so other clients dip the
 * same lights. The published value is three ints: the held lantern's view ID, a level for the held
 * light and a level for the hip light, with -1 where there is no level. A nearby stalker also
 * causes a dip, and the FlickerCurve encode, decode and multiplier maths is pinned directly.
 */
using Lightless.Lighting;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class LanternsFuelFlickerTests : LanternRun
{
    const string LowFuelKey = "Lightless.LowFuel";

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ALanternLowOnFuelDipsAndPublishesItsLevel(bool flickerEnabled)
    {
        GameScene.Island();
        var lantern = HoldLit(Local());
        Load();
        // With flicker off the light stays at 4, yet the level is still published, since the
        // property check below runs in both cases.
        Plugin.Settings.DreadFlickerEnabled.Value = flickerEnabled;
        Frames(2);
        var full = Dimmest(lantern.lanternLight, 0.5f);

        lantern.fuel = 50f;
        // 50 of 600 is a share near 0.083, below the threshold, so the light dips.
        var low = Dimmest(lantern.lanternLight, 2f);

        // 50 of 600 is a twelfth, in level 3 (0.075 to 0.1).
        Assert.Equal(new[] { lantern.photonView.ViewID, 3, -1 }, PhotonNetwork.LocalPlayer.CustomProperties[LowFuelKey]);
        Assert.Equal(4f, full, 3);
        // The 1.6 to 3.6 band is 4 times 0.4 to 0.9, matching the floor and ceiling the Multiplier
        // cases below allow for a depth of 0.6.
        if (flickerEnabled) Assert.InRange(low, 1.6f, 3.6f);
        else Assert.Equal(4f, low, 3);
    }

    [Fact]
    public void AStowedLanternLowOnFuelDipsItsHipLightAndPublishesItsLevel()
    {
        GameScene.Island();
        var scout = Local();
        HoldLit(scout);
        var slot = scout.player.itemSlots[0];
        Load();
        Frames(2);
        Stow(scout);
        Seconds(0.6f);

        slot.data.RegisterEntry(DataEntryKey.Fuel, new FloatItemData { Value = 50f });
        var low = Dimmest(HipLight(scout), 2f);

        // After stowing there is no held lantern, so the view ID is 0 and the held level is -1,
        // while the hip level carries the 3.
        Assert.Equal(new[] { 0, -1, 3 }, PhotonNetwork.LocalPlayer.CustomProperties[LowFuelKey]);
        Assert.InRange(low, 1.6f, 3.6f);
    }

    [Fact]
    public void AnotherPlayersLightsFollowTheLevelsTheyPublish()
    {
        GameScene.Island();
        Local();
        var other = Remote(2, new Vector3(4f, 0f, 0f));
        var held = HoldLit(other);
        Pocket(other, GameItems.Lantern, 1);
        Load();
        Frames(2);
        var unpublished = Dimmest(held.lanternLight, 0.5f);

        // Slot 1, where the pocketed lantern sits, is published as lighting the hip.
        Publish(other, HipLightName, 1);
        Publish(other, LowFuelKey, new[] { held.photonView.ViewID, 1, 1 });
        Seconds(0.6f);
        var hip = HipLight(other);
        var heldLow = Dimmest(held.lanternLight, 2f);
        var hipLow = Dimmest(hip, 2f);

        Assert.Equal(4f, unpublished, 3);
        Assert.InRange(heldLow, 1.6f, 3.6f);
        Assert.InRange(hipLow, 1.6f, 3.6f);
    }

    [Fact]
    public void APublishedLevelForAnotherLanternLeavesTheHeldOneSteady()
    {
        GameScene.Island();
        Local();
        var other = Remote(2, new Vector3(4f, 0f, 0f));
        var held = HoldLit(other);
        Load();
        Frames(2);

        // The view ID does not match the held lantern, so its level is not applied to that light.
        Publish(other, LowFuelKey, new[] { held.photonView.ViewID + 100, 1, -1 });

        Assert.Equal(4f, Dimmest(held.lanternLight, 1f), 3);
    }

    [Fact]
    public void ALanternNearTheStalkerDips()
    {
        GameScene.Island();
        var lantern = HoldLit(Local());
        // The scoutmaster starts far off, where the lantern stays at full 4.
        GameScene.Scoutmaster(new Vector3(40f, 0f, 40f));
        Load();
        Frames(5);
        var whileHidden = Dimmest(lantern.lanternLight, 0.5f);

        Lightless.Stalker.StalkerBrain.Body.transform.position = new Vector3(3f, 0f, 0f);
        var near = Dimmest(lantern.lanternLight, 1.5f);

        Assert.Equal(4f, whileHidden, 3);
        Assert.InRange(near, 1.6f, 3.6f);
    }

    /// <summary>
    /// Shares of 0.5 and above, and NaN, encode to -1; negative shares clamp to level 0.
    /// </summary>
    [Theory]
    [InlineData(float.NaN, -1)]
    [InlineData(0.5f, -1)]
    [InlineData(-0.2f, 0)]
    [InlineData(0.06f, 2)]
    [InlineData(0.12f, 4)]
    [InlineData(0.49f, 11)]
    public void SharesEncodeToLevels(float share, int level) => Assert.Equal(level, FlickerCurve.Encode(share));

    /// <summary>
    /// Levels outside 0 to 11 decode to NaN; level 0 decodes to 0.0125 and level 2 to 0.0625.
    /// </summary>
    [Theory]
    [InlineData(-1, float.NaN)]
    [InlineData(0, 0.0125f)]
    [InlineData(2, 0.0625f)]
    [InlineData(11, 0.475f)]
    [InlineData(12, float.NaN)]
    public void LevelsDecodeToTheirMiddle(int level, float share) => Assert.Equal(share, FlickerCurve.Decode(level), 5);

    [Theory]
    [InlineData(0.2f, 0.2f, 0.6f)]
    [InlineData(float.NaN, 0.2f, 0.6f)]
    [InlineData(0.01f, 0f, 0.6f)]
    [InlineData(0.01f, 0.2f, 0f)]
    public void NoDipAtOrAboveTheThresholdOrWithoutDepth(float share, float threshold, float depth)
    {
        // The time is swept over five seconds with seed 7, and the multiplier must stay exactly 1
        // at every step.
        for (var t = 0.0; t < 5.0; t += 0.01)
            Assert.Equal(1f, FlickerCurve.Multiplier(share, threshold, depth, t, 7));
    }

    [Theory]
    [InlineData(0.01f, 0.6f, 0.4f)]
    [InlineData(0.15f, 0.6f, 0.4f)]
    [InlineData(0.01f, 2f, 0.05f)]
    public void BelowTheThresholdItDipsNoDeeperThanItsDepth(float share, float depth, float floor)
    {
        var dimmest = 1f;
        for (var t = 0.0; t < 10.0; t += 0.01)
        {
            var multiplier = FlickerCurve.Multiplier(share, 0.2f, depth, t, 7);
            // The same time and seed must give the same value twice, so the dip is a pure function
            // of its inputs.
            Assert.Equal(multiplier, FlickerCurve.Multiplier(share, 0.2f, depth, t, 7));
            dimmest = Mathf.Min(dimmest, multiplier);
        }
        // A depth of 0.6 may dip to 1 − 0.6 = 0.4, and a depth of 2 never below 0.05; the 0.9
        // ceiling proves some dip does happen within ten seconds.
        Assert.InRange(dimmest, floor - 1e-4f, 0.9f);
    }
}
