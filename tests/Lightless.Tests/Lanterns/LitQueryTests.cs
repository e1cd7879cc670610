/*
 * Tests LitQuery.LightLevel, which rates from 0 to 1 how lit a character stands. It counts other
 * players' held and stowed lanterns, lit flares, lit fire zones, and flashlight beams with a clear
 * line of sight. The LightFalloff cases pin the distance curves behind those values. An area light
 * gives full light out to three fifths of its radius, then falls linearly to zero at the edge. A
 * beam falls off the same way over the last third of its range.
 */
using Lightless.Lighting;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class LanternsLitQueryTests : LanternRun
{
    /// <summary>
    /// At 3 m it is full; at 14 m it is (17.5 − 14) / (17.5 − 10.5) = 0.5; at 30 m it is out of
    /// reach.
    /// </summary>
    [Theory]
    [InlineData(3f, 1f, 1f)]
    [InlineData(14f, 0.4f, 0.55f)]
    [InlineData(30f, 0f, 0f)]
    public void AHeldLanternLightsByDistance(float distance, float least, float most)
    {
        GameScene.Island();
        var me = Local();
        HoldLit(Remote(2, new Vector3(distance, 0f, 0f)));
        Load();
        Frames(3);

        // A held Lantern reaches 14 × 1.25 = 17.5 m, full to 10.5 m.
        Assert.InRange(LitQuery.LightLevel(me), least, most);
    }

    [Fact]
    public void AStowedLanternLightsFromTheHip()
    {
        GameScene.Island();
        var me = Local();
        var other = Remote(2, new Vector3(5f, 0f, 0f));
        Pocket(other, GameItems.Lantern, 1);
        Load();
        Frames(2);
        Publish(other, HipLightName, 1);
        Frames(2);

        // The hip light reaches 6 × 1.25 = 7.5 m, full to 4.5 m: at 5 m it gives 2.5 / 3.
        Assert.Equal(2.5f / 3f, LitQuery.LightLevel(me), 3);
    }

    [Theory]
    [InlineData(true, 1f)]
    [InlineData(false, 0f)]
    public void ALitFlareLights(bool lit, float level)
    {
        GameScene.Island();
        var me = Local();
        // An unlit flare 3 m away gives no light, and a lit one gives full light.
        var flare = PhotonNetwork.InstantiateItemRoom(GameItems.Flare, new Vector3(3f, 0f, 0f), Quaternion.identity).GetComponent<Item>();
        flare.GetData<BoolItemData>(DataEntryKey.FlareActive).Value = lit;
        Load();
        Frames(3);

        Assert.Equal(level, LitQuery.LightLevel(me));
    }

    [Theory]
    [InlineData(true, 1f)]
    [InlineData(false, 0f)]
    public void ALitFireZoneLights(bool lit, float level)
    {
        GameScene.Island();
        var me = Local();
        // A fire zone 4 m away counts only while its isLit flag is set.
        var fire = new GameObject("Brazier").AddComponent<Peak.GloomSafeZone>();
        fire.transform.position = new Vector3(4f, 0f, 0f);
        fire.isLit = lit;
        Load();
        Frames(3);

        Assert.Equal(level, LitQuery.LightLevel(me));
    }

    [Theory]
    [InlineData(false, 1f)]
    [InlineData(true, 0f)]
    public void AFlashlightBeamLightsOnlyWithLineOfSight(bool wall, float level)
    {
        GameScene.Island();
        var me = Local();
        var other = Remote(2, new Vector3(0f, 0f, 8f));
        // The other player is turned round so the beam points back at the local player, as the
        // level of 1 in the open case shows.
        other.data.lookValues = new Vector2(180f, 0f);
        if (wall)
        {
            // A thin, wide cube halfway between the two players blocks the beam's line of sight.
            var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.transform.position = new Vector3(0f, 2f, 4f);
            block.transform.localScale = new Vector3(6f, 6f, 0.3f);
        }
        Load();
        Frames(2);
        HoldLit(other, global::Lightless.Items.Flashlight.PrefabName);
        Frames(5);

        Assert.Equal(level, LitQuery.LightLevel(me));
    }

    [Fact]
    public void ALanternSwappedInForAnotherItemIsFoundOnTheNextRefresh()
    {
        GameScene.Island();
        var me = Local();
        var drink = PhotonNetwork.InstantiateItemRoom(GameItems.SportsDrink, new Vector3(9f, 0f, 0f), Quaternion.identity);
        Load();
        Frames(2);

        // One item goes as another comes, so the count the cache watches stays the same.
        Object.DestroyImmediate(drink);
        var lantern = PhotonNetwork.InstantiateItemRoom(GameItems.Lantern, new Vector3(2f, 0f, 0f), Quaternion.identity).GetComponent<Lantern>();
        lantern.lit = true;
        Frames(2);
        // Read before any refresh, so it still reflects the old set of items and gives 0.
        var before = LitQuery.LightLevel(me);
        Seconds(0.6f);

        Assert.Equal(0f, before);
        // After 0.6 s the refresh has found the lit lantern 2 m away, which gives full light.
        Assert.Equal(1f, LitQuery.LightLevel(me));
    }

    /// <summary>
    /// 6 of 10 is at three fifths, so 1; 8 gives (10 − 8) / (10 − 6) = 0.5; the edge gives 0; a
    /// zero radius always gives 0.
    /// </summary>
    [Theory]
    [InlineData(6f, 10f, 1f)]
    [InlineData(8f, 10f, 0.5f)]
    [InlineData(10f, 10f, 0f)]
    [InlineData(1f, 0f, 0f)]
    public void AreaFallsOffPastThreeFifths(float distance, float radius, float level) =>
        Assert.Equal(level, LightFalloff.Area(distance, radius), 4);

    /// <summary>
    /// For a 150 range the falloff starts at 100, so 125 gives (150 − 125) / 50 = 0.5.
    /// </summary>
    [Theory]
    [InlineData(125f, 150f, 0.5f)]
    [InlineData(150f, 150f, 0f)]
    public void BeamFallsOffOverItsLastThird(float distance, float range, float level) =>
        Assert.Equal(level, LightFalloff.Beam(distance, range), 4);

    /// <summary>
    /// A glowing fire reaches 8 × 1.5 = 12, but a 0.5 scale is held at the 8 zone radius; without
    /// glow the reach is the radius.
    /// </summary>
    [Theory]
    [InlineData(8f, 1.5f, true, 12f)]
    [InlineData(8f, 0.5f, true, 8f)]
    [InlineData(8f, 1.5f, false, 8f)]
    public void FireReachIsItsGlowButNeverBelowItsZone(float radius, float scale, bool glow, float reach) =>
        Assert.Equal(reach, LightFalloff.FireReach(radius, scale, glow));
}
