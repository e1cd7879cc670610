using System.Linq;
using UnityEngine;
using Xunit;

namespace Lightless.Tests.Items;

public class RefillItemsTests : ItemsRun
{
    // The luggage weight of the item in the first pool that lists it, or 0 when no pool does.
    static int Weight(Item item) =>
        LootData.GetSpawnWeights().Values.Select(pool => pool.TryGetValue(item.itemID, out var weight) ? weight : 0).FirstOrDefault(w => w > 0);

    [Fact]
    public void RegisteredWithTheirRarityAndReappliedWhenItChanges()
    {
        WriteConfig("[Refills]\nBatteriesRarity = Uncommon\n");
        GameScene.Island(23f);
        Load();
        Frames(1);

        var batteries = Prefab("Batteries");
        var lampOil = Prefab("LampOil");
        Assert.Equal("Batteries", batteries.UIData.itemName);
        Assert.Equal("Lamp Oil", lampOil.UIData.itemName);
        // Consumables cloned from the Heat Pack and the Sports Drink, with ids of their own.
        Assert.NotNull(batteries.GetComponent<Action_Consume>());
        Assert.NotEqual(GameItems.Prefab("Heat Pack").itemID, batteries.itemID);
        Assert.NotEqual(GameItems.Prefab("Sports Drink").itemID, lampOil.itemID);
        Assert.Equal(LootData.WeightOf(Rarity.Uncommon), Weight(batteries));
        Assert.Equal(LootData.WeightOf(Rarity.Common), Weight(lampOil));

        Plugin.Settings.BatteriesRarity.Value = Rarity.Rare;
        Frames(1);

        Assert.Equal(LootData.WeightOf(Rarity.Rare), Weight(batteries));
        Assert.Equal(LootData.WeightOf(Rarity.Common), Weight(lampOil));
    }
}
