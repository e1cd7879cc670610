/*
 * Checks which light the island scout is given: the light carried at departure, the DefaultLight
 * setting when none is carried, a random default drawn only once per run, and that the pick is
 * forgotten after leaving the island. The scene tests depart from the airport and wait three
 * seconds for the grant. The last tests drive RunLoadout directly through PickFrom, Begin, Resolve
 * and Clear.
 */
using System;
using System.Linq;
using Lightless.Loadout;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Lightless.Tests;

public class LightPickTests : LoadoutRun
{
    // Departs carrying the given items (the first in hand, the rest in the next pockets), with the
    // DefaultLight set to the other light, and returns what the island scout is given.
    [Theory]
    [InlineData("Flashlight", "Flashlight", "Lantern")]
    [InlineData("Lantern", "Lantern", "Flashlight")]
    [InlineData("Flashlight", "Heat Pack", "Flashlight", "Lantern")]
    [InlineData("Lantern", "Heat Pack", "Sports Drink", "Lantern")]
    public void TheLightCarriedAtDepartureIsTheOneGivenOnTheIsland(string given, params string[] carried)
    {
        GameScene.Airport();
        var scout = LocalScout();
        Load();
        // DefaultLight is set to the other light, so only the carried light can produce the
        // expected result.
        Plugin.Settings.DefaultLight.Value = given == "Lantern" ? LightChoice.Flashlight : LightChoice.Lantern;
        GameScene.Hold(scout, carried[0]);
        // The byte counter doubles as the pocket slot, so the items after the first go into slots
        // 1 and up.
        for (byte i = 1; i < carried.Length; i++) Pocket(scout, carried[i], i);
        Frames(2);

        var islander = Depart();
        Seconds(3f);

        Assert.Equal(given, Held(islander));
    }

    [Fact]
    public void WithNoLightCarriedTheDefaultLightIsGiven()
    {
        GameScene.Airport();
        LocalScout();
        Load();
        Plugin.Settings.DefaultLight.Value = LightChoice.Flashlight;

        var islander = Depart();
        Seconds(3f);

        Assert.Equal("Flashlight", Held(islander));
    }

    [Fact]
    public void ARandomDefaultIsDrawnOnceForTheRun()
    {
        GameScene.Airport();
        LocalScout();
        Load();

        var islander = Depart();
        Seconds(3f);
        var first = Held(islander);
        DropHeld(islander);
        // Reviving starts a new life, which asks for a light again and must reuse the run's draw.
        islander.RPCA_ReviveAtPosition(Vector3.zero, false, 0);
        Seconds(3f);

        Assert.Contains(first, new[] { "Lantern", "Flashlight" });
        Assert.Equal(first, Held(islander));
        // A single "randomly chose" log line shows that the second grant did not roll again.
        Assert.Single(Logged, line => line.Contains("randomly chose"));
    }

    [Fact]
    public void ThePickIsForgottenBackOffTheIsland()
    {
        GameScene.Airport();
        var scout = LocalScout();
        Load();
        Plugin.Settings.DefaultLight.Value = LightChoice.Lantern;
        GameScene.Hold(scout, "Flashlight");
        Depart();
        Seconds(3f);

        // Back to the airport, then straight onto the island without a departure (a resumed run).
        SceneManager.LoadScene("Airport");
        GameScene.Airport();
        Frames(5);
        SceneManager.LoadScene("Island");
        GameScene.Island(hour: 23f);
        var islander = LocalScout();
        Seconds(3f);

        // The island scout gets the Lantern default and not the Flashlight carried earlier, so the
        // departure pick did not survive the trip back to the airport.
        Assert.Equal("Lantern", Held(islander));
    }

    [Theory]
    [InlineData("Lantern", "Flashlight", "Lantern")]
    [InlineData(null, "- Flashlight Lantern", "Flashlight")]
    [InlineData(null, "- -", null)]
    public void RunLoadoutPicksTheHandThenTheFirstPocketLight(string hand, string pockets, string picked)
    {
        // Null and "-" both stand for an empty slot.
        static LightKind? Kind(string name) => name is null or "-" ? null : Enum.Parse<LightKind>(name);

        // The hand is checked first, then the pockets in order: with an empty hand and "-
        // Flashlight Lantern" the first light found is the Flashlight in the second pocket.
        var pick = RunLoadout.PickFrom(Kind(hand), pockets.Split(' ').Select(Kind));

        Assert.Equal(picked, pick?.ToString());
    }

    [Theory]
    [InlineData(null, "Random", true, 1, "Flashlight", true)]
    [InlineData(null, "Random", false, 1, "Lantern", true)]
    [InlineData(null, "Random", true, 7, "Flashlight", true)]
    [InlineData(null, "Random", true, -2, "Lantern", true)]
    [InlineData(null, "Flashlight", true, 0, "Flashlight", false)]
    [InlineData("Lantern", "Flashlight", true, 1, "Lantern", false)]
    public void RunLoadoutResolvesTheRunsLight(string pick, string fallback, bool flashlight, int roll, string light, bool rolled)
    {
        var run = new RunLoadout();
        // A non-null pick means a light was carried at departure, and it wins over the fallback
        // without a roll, as the last case shows.
        run.Begin(pick == null ? null : Enum.Parse<LightKind>(pick));

        // The roll function ignores its argument and returns the fixed roll; with flashlight false
        // the Random fallback gives Lantern even on a roll of 1, which gives Flashlight when
        // flashlight is true.
        var kind = run.Resolve(Enum.Parse<LightChoice>(fallback), flashlight, _ => roll, out bool rolledNow);

        Assert.Equal(light, kind.ToString());
        Assert.Equal(rolled, rolledNow);
    }

    [Fact]
    public void RunLoadoutKeepsItsDrawUntilTheNextDeparture()
    {
        var run = new RunLoadout();
        run.Begin(null);
        run.Resolve(LightChoice.Random, true, _ => 1, out _);

        // A second Resolve in the same run keeps Flashlight and reports no roll, although a roll
        // of 0 would give Lantern.
        var again = run.Resolve(LightChoice.Random, true, _ => 0, out bool rolledAgain);
        // Begin starts the next departure, which clears the earlier draw, so the roll of 0 now
        // counts and gives Lantern.
        run.Begin(null, flareGun: true);
        var next = run.Resolve(LightChoice.Random, true, _ => 0, out bool rolledNext);

        Assert.Equal((LightKind.Flashlight, false), (again, rolledAgain));
        Assert.Equal((LightKind.Lantern, true), (next, rolledNext));
        Assert.True(run.FlareGun);
        // Clear also drops the FlareGun flag that Begin set.
        run.Clear();
        Assert.False(run.FlareGun);
    }
}
