/*
 * Checks the airport light stand: its three offers, taking a light into the hand and swapping it
 * for the other, the flare gun arriving loaded, the prompt and holdability for each carried state,
 * a take during the equip lock being delivered once afterwards, the desk lamp, the sign, and the
 * stand being torn down on the island and on unload. InAirport builds the scene and waits five
 * frames for the stand to appear. The last tests check StandRules' decisions and wait time
 * directly.
 */
using System.Linq;
using Lightless.Flares;
using Lightless.Loadout;
using TMPro;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class LightStandTests : LoadoutRun
{
    private Character InAirport()
    {
        GameScene.Airport();
        var scout = LocalScout();
        Load();
        // Five frames let the mod build the stand before any offer is looked up.
        Frames(5);
        return scout;
    }

    /// <summary>
    /// Single fails the test if no offer, or more than one, carries the name.
    /// </summary>
    private static LightStandOffer Offer(string name) =>
        Object.FindObjectsByType<LightStandOffer>(FindObjectsSortMode.None).Single(o => o.GetName() == name);

    /// <summary>
    /// Sorted so the order in which Unity finds the offers does not matter.
    /// </summary>
    private static string[] OfferNames() =>
        Object.FindObjectsByType<LightStandOffer>(FindObjectsSortMode.None).Select(o => o.GetName()).OrderBy(n => n).ToArray();

    [Fact]
    public void TakingALightPutsItInHandAndTakingTheOtherSwapsIt()
    {
        var scout = InAirport();
        Assert.Equal(new[] { "Flare Gun", "Flashlight", "Lantern" }, OfferNames());

        // Calling Interact_CastFinished directly stands for a finished hold on the offer.
        Offer("Lantern").Interact_CastFinished(scout);
        Assert.Equal("Lantern", Held(scout));

        // The half second outlasts the 0.3 s equip lock, so the second take is not held back.
        Seconds(0.5f);
        Offer("Flashlight").Interact_CastFinished(scout);
        Seconds(0.5f);
        Assert.Equal("Flashlight", Held(scout));
        // Swapping takes the Lantern away, so it is left in no pocket.
        Assert.DoesNotContain("Lantern", Enumerable.Range(0, 3).Select(i => InPocket(scout, i)));
    }

    [Fact]
    public void TheFlareGunComesLoadedWithItsKit()
    {
        var scout = InAirport();

        Offer("Flare Gun").Interact_CastFinished(scout);
        Frames(3);

        Assert.Equal("FlareGun", Held(scout));
        Assert.Equal(3, FlareMagazine.Loaded(scout));
    }

    [Fact]
    public void WithTheFlareGunOffTheTableHoldsOnlyTheLights()
    {
        GameScene.Airport();
        LocalScout();
        Load();
        // Switched off after load; the second and a half lets the stand rebuild its table without
        // the flare gun.
        Plugin.Settings.FlareGunEnabled.Value = false;
        Seconds(1.5f);

        Assert.Equal(new[] { "Flashlight", "Lantern" }, OfferNames());
    }

    [Theory]
    [InlineData(null, "Lantern", "take", true)]
    [InlineData(null, "Flare Gun", "take (loaded with 3 Flares)", true)]
    [InlineData("Lantern", "Lantern", "already carrying one", false)]
    [InlineData("Lantern", "Flashlight", "swap with your Lantern", true)]
    [InlineData("FlareGun", "Flare Gun", "already carrying one", false)]
    [InlineData("Heat Pack", "Flashlight", "hands full", false)]
    public void ThePromptSaysWhatTakingWouldDo(string carried, string offer, string prompt, bool canHold)
    {
        var scout = InAirport();
        if (carried != null)
        {
            // A Heat Pack fills all three pockets to make hands full; any other item goes only
            // into pocket 1.
            for (byte pocket = 0; pocket < 3; pocket++)
                if (carried == "Heat Pack" || pocket == 1) Pocket(scout, carried, pocket);
        }

        Assert.Equal(prompt, Offer(offer).GetInteractionText());
        Assert.Equal(canHold, Offer(offer).IsConstantlyInteractable(scout));
    }

    [Fact]
    public void AHoldDuringTheEquipLockIsDeliveredOnceWhenItEnds()
    {
        var scout = InAirport();
        // Equipping an empty slot starts the equip lock, so the two takes that follow arrive
        // inside it.
        scout.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);

        Offer("Lantern").Interact_CastFinished(scout);
        Offer("Lantern").Interact_CastFinished(scout);
        Assert.Null(Held(scout));

        Seconds(0.5f);
        Assert.Equal("Lantern", Held(scout));
        // One Lantern in slot 0 and nothing else shows the two takes during the lock were
        // delivered only once.
        Assert.Equal(new[] { "Lantern", null, null }, Enumerable.Range(0, 3).Select(i => InPocket(scout, i)));
    }

    [Theory]
    [InlineData(true, 2f)]
    [InlineData(false, 0f)]
    public void TheDeskLampLightsWhileTheAirportIsDark(bool airportDark, float spot)
    {
        InAirport();
        // With the dark airport on, the lamp named "Pool" is enabled at intensity 2; with it off,
        // the lamp is disabled at 0.
        Plugin.Settings.AirportEnabled.Value = airportDark;
        Seconds(1.5f);

        var pool = GameObject.Find("Pool").GetComponent<Light>();
        Assert.Equal(spot, pool.intensity, 3);
        Assert.Equal(airportDark, pool.enabled);
    }

    [Fact]
    public void TheSignReadsItsText()
    {
        InAirport();

        var text = GameObject.Find("Lightless.LightStand.Sign").transform.Find("Text");
        // The label is read from TMP_Text if there is one, otherwise from TextMesh.
        var label = text.GetComponent<TMP_Text>() is { } tmp ? tmp.text : text.GetComponent<TextMesh>().text;
        Assert.Equal("CHOOSE YOUR LIGHT", label);
    }

    [Fact]
    public void EverythingGoesWhenTheModStopsAndOnTheIsland()
    {
        InAirport();
        Assert.NotNull(GameObject.Find("Lightless.LightStand"));

        // Being on the island removes the stand within two frames, and leaving it rebuilds the
        // stand within a second and a half.
        GameHandler.IsOnIsland = true;
        Frames(2);
        Assert.Null(GameObject.Find("Lightless.LightStand"));

        GameHandler.IsOnIsland = false;
        Seconds(1.5f);
        Assert.NotNull(GameObject.Find("Lightless.LightStand"));

        // Unloading removes the stand, every offer and the lamp.
        Unload();
        Assert.Null(GameObject.Find("Lightless.LightStand"));
        Assert.Empty(Object.FindObjectsByType<LightStandOffer>(FindObjectsSortMode.None));
        Assert.Null(GameObject.Find("Pool"));
    }

    [Theory]
    [InlineData("Lantern", "", true, "Give")]
    [InlineData("Lantern", "", false, "HandsFull")]
    [InlineData("Lantern", "Flashlight", false, "Swap")]
    [InlineData("Flashlight", "Lantern Flashlight", true, "AlreadyCarried")]
    public void StandRulesDecideTheTrade(string offered, string carried, bool hasRoom, string verdict)
    {
        // RemoveEmptyEntries turns the empty string into no carried lights.
        var kinds = carried.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Select(System.Enum.Parse<LightKind>);
        // Carrying the offered light gives AlreadyCarried even with room; carrying only the other
        // light without room gives Swap; carrying nothing without room gives HandsFull.
        Assert.Equal(verdict, StandRules.Decide(System.Enum.Parse<LightKind>(offered), kinds, hasRoom).ToString());
    }

    [Theory]
    [InlineData(true, true, "AlreadyCarried")]
    [InlineData(false, true, "Give")]
    [InlineData(false, false, "HandsFull")]
    public void StandRulesDecideTheFlareGun(bool carried, bool hasRoom, string verdict)
    {
        // The flare gun has no Swap verdict, only AlreadyCarried, Give or HandsFull.
        Assert.Equal(verdict, StandRules.DecideExtra(carried, hasRoom).ToString());
    }

    [Theory]
    [InlineData(10f, 10f, 0.3f)]
    [InlineData(10f, 10.2f, 0.1f)]
    [InlineData(10f, 11f, 0f)]
    public void StandRulesWaitOutTheEquipLock(float lastEquip, float now, float wait)
    {
        // The cases fit a 0.3 s lock after the last equip: at 10 it waits 0.3, at 10.2 it waits
        // 0.1, and at 11 it waits 0.
        Assert.Equal(wait, StandRules.PickupWait(lastEquip, now), 4);
    }
}
