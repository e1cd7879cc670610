/*
 * Checks that a flare gun carried at departure is given again on the beach, loaded, beside the
 * light and its fuel with the light back in hand, and that none is given otherwise. The pure rules
 * are checked through FlareCarryOverRules.DecideGrant, and FlareKitBook is checked for granting
 * one island kit per scout per run.
 */
using System.Linq;
using Lightless.Flares;
using Lightless.Loadout;
using Xunit;

namespace Lightless.Tests;

public class StartingFlareGunTests : LoadoutRun
{
    private Character DepartWith(string item)
    {
        GameScene.Airport();
        var scout = LocalScout();
        Load();
        // A fixed Lantern default makes the expected pockets certain.
        Plugin.Settings.DefaultLight.Value = LightChoice.Lantern;
        if (item != null) GameScene.Hold(scout, item);
        Frames(2);
        return Depart();
    }

    [Fact]
    public void AFlareGunCarriedAtDepartureIsNewOnTheBeachLoadedWithTheLightBackInHand()
    {
        var islander = DepartWith("FlareGun");
        // Seven seconds cover the light grant, the fuel refill and the flare gun grant.
        Seconds(7f);

        // The light sits in slot 0, its lamp oil from the beach refill in slot 1, and the flare
        // gun in the first free slot after them.
        Assert.Equal(new[] { "Lantern", "LampOil", "FlareGun" }, Enumerable.Range(0, 3).Select(i => InPocket(islander, i)));
        Assert.Equal(3, FlareMagazine.Loaded(islander.player.itemSlots[2].data));
        Assert.Equal("Lantern", Held(islander));
    }

    [Fact]
    public void WithoutAFlareGunAtDepartureNoneIsGiven()
    {
        var islander = DepartWith("Heat Pack");
        Seconds(7f);

        Assert.DoesNotContain("FlareGun", Enumerable.Range(0, 3).Select(i => InPocket(islander, i)));
    }

    [Theory]
    [InlineData(true, false, true, false, false, true, true, "NotPicked")]
    [InlineData(false, true, true, true, true, false, false, "Disabled")]
    [InlineData(true, true, true, true, true, true, true, "Revived")]
    [InlineData(true, true, false, false, true, true, true, "NotRunStart")]
    [InlineData(true, true, false, true, true, false, true, "AlreadyCarried")]
    [InlineData(true, true, false, true, false, false, true, "NotSpawnable")]
    [InlineData(true, true, false, true, false, true, false, "NoEmptyPocket")]
    [InlineData(true, true, false, true, false, true, true, "Grant")]
    public void CarryOverRulesGiveTheFirstFailingCheck(bool enabled, bool picked, bool revived, bool wokeOnBeach,
        bool carries, bool spawnable, bool room, string verdict)
    {
        // The verdicts come in the order of the parameters, and the first failing one wins: the
        // first case reports NotPicked although it is also revived and did not wake on the beach,
        // and the second reports Disabled with every later check failing too.
        Assert.Equal(verdict, FlareCarryOverRules.DecideGrant(enabled, picked, revived, wokeOnBeach, carries, spawnable, room).ToString());
    }

    [Fact]
    public void TheKitBookGrantsOneIslandKitPerScoutPerRun()
    {
        var book = new FlareKitBook();

        // With the second flag set the kit is accepted as an airport kit every time, so repeats
        // there are not counted.
        Assert.Equal(FlareKitVerdict.AcceptAirport, book.TryAccept(true, true, false, 7));
        Assert.Equal(FlareKitVerdict.AcceptAirport, book.TryAccept(true, true, false, 7));
        Assert.Equal(FlareKitVerdict.AcceptIsland, book.TryAccept(true, false, true, 7));
        // With the third flag set, scout 7 gets one island kit; a second request is refused, while
        // scout 8 is still accepted.
        Assert.Equal(FlareKitVerdict.AlreadyGrantedThisRun, book.TryAccept(true, false, true, 7));
        Assert.Equal(FlareKitVerdict.AcceptIsland, book.TryAccept(true, false, true, 8));
        // With neither flag set the kit is refused as NotAllowedHere, and a disabled book refuses
        // before the flags are checked.
        Assert.Equal(FlareKitVerdict.NotAllowedHere, book.TryAccept(true, false, false, 8));
        Assert.Equal(FlareKitVerdict.Disabled, book.TryAccept(false, true, true, 9));
        // Reset forgets the island kits already granted, so scout 7 is accepted again.
        book.Reset();
        Assert.Equal(FlareKitVerdict.AcceptIsland, book.TryAccept(true, false, true, 7));
    }
}
