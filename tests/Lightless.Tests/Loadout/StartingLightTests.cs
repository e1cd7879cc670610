/*
 * Checks the island starting light: it is given only after the scout has stood grounded for a
 * delay, never to a scout already carrying a light or with the setting off, falls back to a
 * Lantern when the chosen light never arrives, and is given again after a revive.
 */
using System.Linq;
using HarmonyLib;
using Lightless.Loadout;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class StartingLightTests : LoadoutRun
{
    private Character OnIsland(LightChoice light = LightChoice.Flashlight)
    {
        GameScene.Island(hour: 23f);
        var scout = LocalScout();
        Load();
        Plugin.Settings.DefaultLight.Value = light;
        return scout;
    }

    [Fact]
    public void TheChosenLightIsGivenOnceAwakeAndStandingForTheDelay()
    {
        var scout = OnIsland();
        // An airborne scout gets nothing, however long it waits.
        scout.data.isGrounded = false;
        Seconds(3f);
        Assert.Null(Held(scout));

        scout.data.isGrounded = true;
        // Nothing after 1.5 s grounded but a light after 2.5 s places the standing delay between
        // the two.
        Seconds(1.5f);
        Assert.Null(Held(scout));
        Seconds(1f);

        Assert.Equal("Flashlight", Held(scout));
    }

    [Fact]
    public void APlayerCarryingALightIsGivenNone()
    {
        var scout = OnIsland();
        // A lantern in the last pocket counts as carried and is left there, not moved to the hand.
        Pocket(scout, "Lantern", 2);
        Seconds(3f);

        Assert.Null(Held(scout));
        Assert.Equal(new[] { null, null, "Lantern" }, Enumerable.Range(0, 3).Select(i => InPocket(scout, i)));
    }

    [Fact]
    public void WithTheSettingOffNothingIsGiven()
    {
        var scout = OnIsland();
        Plugin.Settings.GrantStartingLight.Value = false;
        Seconds(3f);

        Assert.Null(Held(scout));
    }

    [Fact]
    public void ALanternIsGivenWhenTheChosenLightDoesNotArrive()
    {
        var scout = OnIsland();
        // The Harmony prefix skips SpawnItemInHand only for "Flashlight", so the chosen light
        // never arrives while every other spawn goes ahead.
        var harmony = new Harmony("lightless.tests.undelivered");
        harmony.Patch(AccessTools.Method(typeof(CharacterItems), nameof(CharacterItems.SpawnItemInHand)),
            prefix: new HarmonyMethod(typeof(StartingLightTests), nameof(HostWithoutTheMod)));
        try
        {
            // Nothing arrives by seven seconds; the Lantern fallback arrives within the next two.
            Seconds(7f);
            Assert.Null(Held(scout));
            Seconds(2f);
        }
        finally
        {
            // Unpatching in finally keeps the skipped spawn from leaking into other tests, even
            // when an assertion fails.
            harmony.UnpatchAll(harmony.Id);
        }

        Assert.Equal("Lantern", Held(scout));
    }

    // A host without the mod cannot spawn the mod's items.
    private static bool HostWithoutTheMod(string prefabName) => prefabName != "Flashlight";

    [Fact]
    public void ARevivedPlayerWithoutALightIsGivenOneAgain()
    {
        var scout = OnIsland(LightChoice.Lantern);
        Seconds(3f);
        // Once dropped, the light is not given again within the same life.
        DropHeld(scout);
        Seconds(3f);
        Assert.Null(Held(scout));

        scout.RPCA_ReviveAtPosition(new Vector3(5f, 0f, 5f), false, 0);
        Seconds(3f);

        Assert.Equal("Lantern", Held(scout));
    }
}
