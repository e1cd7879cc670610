/*
 * Checks the supplies the host lays around a campfire the first time it is lit. Start writes the
 * config, builds the island with two scouts and an unlit fire, then stows lights with set fuel so
 * that each player has an emptiest light to refill. The fire is lit through Light_Rpc, and the
 * laid items are found as loose ground items within 6 m of the fire.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Lightless.Tests.Items;

public class CampfireSuppliesTests : ItemsRun
{
    static readonly Vector3 FirePosition = new(10f, 0f, 10f);

    Campfire _campfire;

    // A scout whose emptiest light is a Flashlight, a mate whose emptiest is a Lantern, and an unlit campfire.
    void Start(string settings = "")
    {
        WriteConfig(settings);
        GameScene.Island(23f);
        var scout = GameScene.Scout("Scout", Vector3.zero, local: true);
        var mate = GameScene.Scout("Mate", new Vector3(2f, 0f, 0f));
        _campfire = GameScene.Campfire(FirePosition, lit: false);
        Load();
        Frames(1);
        Stow(scout, "Flashlight", fuel: 30f);
        Stow(scout, "Lantern", fuel: 500f);
        Stow(mate, "Lantern", fuel: 60f);
    }

    /// <summary>
    /// The 6 m search reaches past the ring the supplies are laid in.
    /// </summary>
    static List<Item> LaidByTheFire() =>
        Item.ALL_ITEMS.Where(i => i != null && i.itemState == ItemState.Ground
            && Vector3.Distance(i.transform.position, FirePosition) < 6f).ToList();

    // The prefab an item was spawned from.
    static string PrefabOf(Item item) => ItemDatabase.TryGetItem(item.itemID, out var prefab) ? prefab.name : item.name;

    [Theory]
    [InlineData("", "Batteries,Flare,LampOil", true)]
    [InlineData("[CampfireSupplies]\nSpareLight = false\n[FlareGun]\nCampfireFlareChance = 0\n", "Batteries,LampOil", false)]
    public void TheFirstLightingLaysEachPlayersRefillInARingByTheFire(string settings, string supplies, bool spare)
    {
        Start(settings);

        _campfire.Light_Rpc(true, 180f);
        Frames(2);

        var laid = LaidByTheFire();
        var lights = laid.Where(i => PrefabOf(i) is "Lantern" or "Flashlight").ToList();
        // The lights are split off and the other supplies are compared by prefab name in sorted
        // order, so the order they were laid in does not matter.
        Assert.Equal(supplies, string.Join(",", laid.Except(lights).Select(PrefabOf).OrderBy(n => n)));
        Assert.Equal(spare ? 1 : 0, lights.Count);
        foreach (var item in laid)
            Assert.InRange(Vector3.Distance(new Vector3(item.transform.position.x, 0f, item.transform.position.z), FirePosition), 2.1f, 3.5f);
        // The spare light holds half a tank.
        foreach (var light in lights)
            Assert.Equal(light.GetComponent<Lantern>().startingFuel * 0.5f, light.data.data[DataEntryKey.Fuel] is FloatItemData f ? f.Value : -1f);

        // Lit again, it lays nothing more.
        _campfire.Light_Rpc(true, 180f);
        Frames(2);
        Assert.Equal(laid.Count, LaidByTheFire().Count);
    }

    [Fact]
    public void OnlyTheHostLaysSupplies()
    {
        Start();
        // Making a remote player the master client means the local game is not the host.
        PhotonNetwork.AddRemotePlayer(2, master: true);

        _campfire.Light_Rpc(true, 180f);
        Frames(2);

        Assert.Empty(LaidByTheFire());
    }
}
