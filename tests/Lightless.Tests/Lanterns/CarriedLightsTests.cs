/*
 * Checks how a character's carried lights are gathered from hand, pockets and a backpack's inner
 * slots into CarriedLight entries. Each entry's Level is a reading taken at that moment. Its
 * SetFuel writes through to the item's fuel data and, for a held lantern, to the Lantern component
 * as well. The tests also pin FuelLevel.Share clamping and show that a held item is found once, as
 * held, and not again through its slot.
 */
using System.Collections.Generic;
using Common.Characters;
using Lightless.Refills;
using Xunit;

namespace Lightless.Tests;

public class LanternsCarriedLightsTests : LanternRun
{
    // A Lantern with 200 of its 600 seconds left, in the hand, a pocket or the backpack.
    static FloatItemData Place(Character scout, string where, out Lantern held)
    {
        held = null;
        var fuel = new FloatItemData { Value = 200f };
        switch (where)
        {
            case "hand":
                held = GameScene.Hold(scout, GameItems.Lantern).GetComponent<Lantern>();
                held.item.data.RegisterEntry(DataEntryKey.Fuel, fuel);
                break;
            case "pocket":
                // The lantern goes into pocket slot 2.
                Pocket(scout, GameItems.Lantern, 2).data.RegisterEntry(DataEntryKey.Fuel, fuel);
                break;
            // Every place other than hand and pocket falls here, so "backpack" needs no case of
            // its own.
            default:
                var pack = scout.player.backpackSlot;
                // The backpack slot gets a Fannypack prefab and fresh instance data, then its
                // registered BackpackData has its second inner slot filled with the lantern.
                pack.prefab = GameItems.Prefab(GameItems.Fannypack);
                pack.data = new ItemInstanceData(System.Guid.NewGuid());
                var inside = pack.data.RegisterEntry(DataEntryKey.BackpackData, new BackpackData()).itemSlots[1];
                inside.prefab = GameItems.Prefab(GameItems.Lantern);
                inside.data = new ItemInstanceData(System.Guid.NewGuid());
                inside.data.RegisterEntry(DataEntryKey.Fuel, fuel);
                break;
        }
        return fuel;
    }

    [Theory]
    [InlineData("hand")]
    [InlineData("pocket")]
    [InlineData("backpack")]
    public void ACarriedLightsFuelIsReadAndWrittenThroughItsData(string where)
    {
        GameScene.Island();
        var scout = Local();
        var stored = Place(scout, where, out var held);
        Load();
        Frames(2);

        var lights = new List<CarriedLight>();
        CarriedLights.Collect(scout, SlotScope.All, lights);
        var light = Assert.Single(lights);
        // Read before the write, so the 200 checked below shows that Level does not follow later
        // changes.
        var read = light.Level;
        light.SetFuel(150f, reportNow: false);

        Assert.Equal(200f, read.Fuel);
        // 200 of a 600 s tank is a third.
        Assert.Equal(1f / 3f, read.Share, 4);
        Assert.Equal(150f, stored.Value);
        // Only the held case has a Lantern component, whose own fuel field must follow the write
        // too.
        if (held != null) Assert.Equal(150f, held.fuel);
    }

    [Fact]
    public void ALightThatNeverRanReadsFullAndOtherItemsAreLeftOut()
    {
        GameScene.Island();
        var scout = Local();
        Pocket(scout, GameItems.SportsDrink, 0);
        Pocket(scout, GameItems.Lantern, 1);
        Load();
        Frames(2);

        // The sports drink in pocket 0 is not a light and is skipped, leaving the one lantern.
        var levels = CarriedLights.LevelsOf(scout, SlotScope.All);

        var level = Assert.Single(levels);
        // A lantern with no fuel entry reads as its full 600 s tank.
        Assert.Equal(600f, level.Level.Fuel);
        Assert.True(level.Level.IsFull);
    }

    /// <summary>
    /// 150/600 is 0.25; 900 clamps to 1 and -5 to 0; a zero capacity reads as full rather than
    /// dividing by zero.
    /// </summary>
    [Theory]
    [InlineData(150f, 600f, 0.25f)]
    [InlineData(900f, 600f, 1f)]
    [InlineData(-5f, 600f, 0f)]
    [InlineData(10f, 0f, 1f)]
    public void ShareIsFuelOverCapacityClamped(float fuel, float capacity, float share) =>
        Assert.Equal(share, new FuelLevel(fuel, capacity).Share);

    [Fact]
    public void TheHeldCopyIsFoundBeforeItsSlot()
    {
        GameScene.Island();
        var scout = Local();
        var held = GameScene.Hold(scout, GameItems.Lantern);
        Load();
        Frames(1);

        // Looking up the guid in carried scope returns the held copy, marked IsHeld.
        Assert.True(CharacterSlots.TryFind(scout.player, SlotScope.Carried, held.data.guid, out var found));
        Assert.True(found.IsHeld);
        Assert.Same(held, found.Item);
        var items = new List<CarriedItem>();
        CharacterSlots.Collect(scout, SlotScope.All, items);
        // One entry shows the held lantern's slot is not reported a second time.
        Assert.Single(items);
    }
}
