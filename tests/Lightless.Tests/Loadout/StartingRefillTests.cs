/*
 * Checks that a scout given a starting light after waking on the beach also gets that light's fuel
 * in the next pocket, with the light back in hand in slot 0. No fuel is given to a life that did
 * not wake on the beach, to a scout already carrying a light, or to a revived life.
 */
using System.Linq;
using Lightless.Loadout;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class StartingRefillTests : LoadoutRun
{
    private Character WakingOnTheBeach(string light, bool onBeach = true)
    {
        GameScene.Island(hour: 23f);
        var scout = LocalScout();
        // Leaving passedOutOnTheBeach unset stands for a life that did not start with the beach
        // pass-out.
        if (onBeach) scout.data.passedOutOnTheBeach = 0.5f;
        Load();
        Plugin.Settings.DefaultLight.Value = System.Enum.Parse<LightChoice>(light);
        return scout;
    }

    private static string[] Pockets(Character scout) => Enumerable.Range(0, 3).Select(i => InPocket(scout, i)).ToArray();

    [Theory]
    [InlineData("Lantern", "LampOil")]
    [InlineData("Flashlight", "Batteries")]
    public void ABeachStartGivenALightGetsItsFuelAndTheLightBackInHand(string light, string fuel)
    {
        var scout = WakingOnTheBeach(light);
        Seconds(5f);

        Assert.Equal(new[] { light, fuel, null }, Pockets(scout));
        Assert.Equal(light, Held(scout));
        // Slot 0 selected shows the light was put back in hand after the fuel went into slot 1.
        Assert.Equal((byte)0, Selected(scout));
    }

    [Fact]
    public void ALifeThatDidNotWakeOnTheBeachGetsNoFuel()
    {
        var scout = WakingOnTheBeach("Lantern", onBeach: false);
        Seconds(5f);

        Assert.Equal(new[] { "Lantern", null, null }, Pockets(scout));
    }

    [Fact]
    public void APlayerWhoAlreadyCarriedALightGetsNoFuel()
    {
        var scout = WakingOnTheBeach("Lantern");
        // A Flashlight already carried stops both the grant and the fuel, so the pockets keep only
        // that Flashlight.
        Pocket(scout, "Flashlight", 1);
        Seconds(5f);

        Assert.Equal(new[] { null, "Flashlight", null }, Pockets(scout));
    }

    [Fact]
    public void ARevivedLifeGetsItsLightButNoFuel()
    {
        var scout = WakingOnTheBeach("Lantern");
        Seconds(0.2f);
        // Reviving before the grant makes this a revived life, which still gets its light but no
        // fuel.
        scout.RPCA_ReviveAtPosition(Vector3.zero, false, 0);
        Seconds(5f);

        Assert.Equal(new[] { "Lantern", null, null }, Pockets(scout));
    }
}
