/*
 * Tests that a lit lantern put away keeps burning in its slot and lights a hip light, and that it
 * publishes that slot's index under HipLightName. With LanternStaysLitWhenStowed off, a stowed
 * lantern goes out instead. A cold pocketed lantern neither burns nor lights. A remote player's
 * published index drives a hip light on their character that fades in and out.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class LanternsStowedTests : LanternRun
{
    [Fact]
    public void LitLanternPutAwayKeepsBurningAndLightsTheHip()
    {
        GameScene.Island();
        var scout = Local();
        HoldLit(scout);
        var slot = scout.player.itemSlots[0];
        Load();
        Frames(3);

        Stow(scout);
        Frames(1);
        var fuelAtStow = FuelIn(slot);
        Seconds(0.25f);
        var fadingIn = HipLight(scout)?.intensity ?? 0f;
        Seconds(1f);

        Assert.True(LitIn(slot));
        // 1.25 s pass after the fuel reading, so about 1.25 s of fuel burns, one per second.
        Assert.InRange(fuelAtStow - FuelIn(slot), 1.2f, 1.3f);
        // The lantern was stowed from slot 0, so 0 is published.
        Assert.Equal(0, PhotonNetwork.LocalPlayer.CustomProperties[HipLightName]);
        // A quarter second after stowing, the hip light is about halfway to its full 4, so it
        // fades in rather than switching on at once.
        Assert.InRange(fadingIn, 1.6f, 2.4f);
        Assert.Equal(4f, HipLight(scout).intensity, 3);
        // The hip light's 6 m reach is scaled by the same 1.25 as held lanterns.
        Assert.Equal(6f * 1.25f, HipLight(scout).range, 3);
    }

    [Fact]
    public void WithTheSettingOffAPutAwayLanternGoesOut()
    {
        GameScene.Island();
        var scout = Local();
        HoldLit(scout);
        var slot = scout.player.itemSlots[0];
        Load();
        Plugin.Settings.LanternStaysLitWhenStowed.Value = false;
        Frames(3);

        Stow(scout);
        Frames(1);
        var fuelAtStow = FuelIn(slot);
        Seconds(0.5f);

        Assert.False(LitIn(slot));
        Assert.Equal(fuelAtStow, FuelIn(slot));
        Assert.Null(HipLight(scout));
        // With nothing lit at the hip, the property is left unset instead of holding a slot index.
        Assert.Null(PhotonNetwork.LocalPlayer.CustomProperties[HipLightName]);
    }

    [Fact]
    public void AColdLanternInAPocketStaysDark()
    {
        GameScene.Island();
        var scout = Local();
        var slot = Pocket(scout, GameItems.Lantern, 1);
        slot.data.RegisterEntry(DataEntryKey.Fuel, new FloatItemData { Value = 300f });
        Load();
        Seconds(0.5f);

        // Unlit, its 300 s of fuel stays the same over half a second.
        Assert.Equal(300f, FuelIn(slot));
        Assert.Null(HipLight(scout));
    }

    [Fact]
    public void AnotherPlayersPublishedSlotLightsTheirHipAndFadesOut()
    {
        GameScene.Island();
        Local();
        var other = Remote(2, new Vector3(5f, 0f, 0f));
        Pocket(other, GameItems.Lantern, 1);
        Load();
        Frames(2);

        other.photonView.Owner.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [HipLightName] = 1 });
        Seconds(0.6f);
        var lit = HipLight(other).intensity;
        // Setting the property to null clears it, which starts the fade out.
        other.photonView.Owner.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [HipLightName] = null });
        Seconds(0.25f);
        var fadingOut = HipLight(other).intensity;
        Seconds(0.5f);

        Assert.Equal(4f, lit, 3);
        // A quarter second into the fade out, the light is about half its full 4.
        Assert.InRange(fadingOut, 1.6f, 2.4f);
        // Once the fade finishes, the hip light is gone entirely.
        Assert.Null(HipLight(other));
    }
}
