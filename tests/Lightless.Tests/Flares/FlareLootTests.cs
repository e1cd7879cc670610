/*
 * Checks how the mod weights the flare gun and the flare in the game's loot pools, and the rule
 * that scales those weights. The scene tests start an island with a given config, let a frame
 * pass, and read LootData.GetSpawnWeights; only pools that already hold the flare are inspected.
 */
using System.Linq;
using Lightless.Flares;
using Lightless.Items;
using Xunit;

namespace Lightless.Tests;

public class FlaresLootTests : FlaresRun
{
    // Default: the gun as often as the Rope Shooter it copies (Rare, 25), flares three times as often (300).
    // Gun off: no gun in any pool, flares as in the base game (Common, 100).
    [Theory]
    [InlineData("", 25, 300)]
    [InlineData("[FlareGun]\nEnabled = false\n", 0, 100)]
    public void FlareGunAndFlareWeightsFollowTheSettings(string config, int gunWeight, int flareWeight)
    {
        StartIsland(config);
        Frames(1);

        var pools = LootData.GetSpawnWeights();
        var gunId = FlareGunItem.ItemId.Value;
        var flareId = GameItems.Prefab("Flare").itemID;
        Assert.Contains(pools.Values, w => w.ContainsKey(flareId));
        Assert.All(pools.Values.Where(w => w.ContainsKey(flareId)), weights =>
        {
            Assert.Equal(flareWeight, weights[flareId]);
            Assert.Equal(gunWeight, weights.TryGetValue(gunId, out var gun) ? gun : 0);
        });
    }

    [Fact]
    public void SettingsChangeClearsThePools()
    {
        StartIsland();
        Frames(1);
        // Building the weights once fills LootData.AllSpawnWeightData, so the later null can only
        // come from the settings change.
        LootData.GetSpawnWeights();
        Frames(1);
        Assert.NotNull(LootData.AllSpawnWeightData);

        Plugin.Settings.FlareGunLootScale.Value = 2f;
        Frames(1);
        Assert.Null(LootData.AllSpawnWeightData);
        var gunId = FlareGunItem.ItemId.Value;
        // With the scale at 2, the gun's Rare weight of 25 becomes 50 once the pools are rebuilt.
        Assert.All(LootData.GetSpawnWeights().Values.Where(w => w.ContainsKey(gunId)), w => Assert.Equal(50, w[gunId]));
    }

    [Theory]
    [InlineData(100, 3f, 300)]
    [InlineData(5, 0.5f, 2)]
    [InlineData(3, 0.1f, 1)]
    [InlineData(25, 0f, 0)]
    [InlineData(0, 2f, 0)]
    [InlineData(25, float.NaN, 0)]
    public void ScaledWeightKeepsAPositiveWeightAtLeastOne(int weight, float scale, int scaled)
    {
        // 2.5 comes out as 2, while 0.3 is raised to 1 because the weight was positive; a zero
        // weight, a zero scale or a NaN scale gives 0.
        Assert.Equal(scaled, FlareGunRules.ScaledWeight(weight, scale));
    }
}
