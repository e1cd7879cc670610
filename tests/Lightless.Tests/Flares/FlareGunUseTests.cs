/*
 * Tests for the flare gun. Scene tests read its prompts and usability as the magazine, pocket
 * flares and the enabled setting change. The FlareGunRules tests pin the gun state, the load
 * choice and the one-second cooldown as pure functions.
 */
using Lightless.Flares;
using Xunit;

namespace Lightless.Tests;

public class FlaresGunUseTests : FlaresRun
{
    [Fact]
    public void PromptsAndUsabilityFollowTheMagazine()
    {
        var scout = StartIsland();
        var gun = Gun(scout, 0);
        Frames(1);

        Assert.Equal("LIGHTLESS_FLAREGUN_EMPTY", gun.UIData.mainInteractPrompt);
        Assert.Equal("LIGHTLESS_FLAREGUN_NOFLARE", gun.UIData.secondaryInteractPrompt);
        Assert.False(gun.overrideUsability.Value);
        // The empty gun cannot be used, yet its prompt stays on screen.
        var main = GUIManager.instance.itemPromptMain;
        Assert.True(main.gameObject.activeSelf);
        Assert.Equal("LIGHTLESS_FLAREGUN_EMPTY", main.text);

        // A lit flare is no ammo; an unlit one is.
        PocketFlare(scout, lit: true);
        Frames(1);
        Assert.Equal("LIGHTLESS_FLAREGUN_NOFLARE", gun.UIData.secondaryInteractPrompt);
        PocketFlare(scout);
        Frames(1);
        Assert.Equal("LIGHTLESS_FLAREGUN_LOAD", gun.UIData.secondaryInteractPrompt);

        // Three flares loaded already reads as full, so loading is no longer offered.
        FlareMagazine.Write(gun.data, 3);
        Frames(1);
        Assert.Equal("LIGHTLESS_FLAREGUN_FIRE_3", gun.UIData.mainInteractPrompt);
        Assert.Equal("LIGHTLESS_FLAREGUN_FULL", gun.UIData.secondaryInteractPrompt);
        Assert.True(gun.overrideUsability.Value);

        // Disabling the gun overrides every other state in both prompts.
        Plugin.Settings.FlareGunEnabled.Value = false;
        Frames(1);
        Assert.Equal("LIGHTLESS_FLAREGUN_OFF", gun.UIData.mainInteractPrompt);
        Assert.Equal("LIGHTLESS_FLAREGUN_OFF", gun.UIData.secondaryInteractPrompt);
        Assert.False(gun.overrideUsability.Value);
    }

    [Fact]
    public void SecondaryLoadsAPocketFlare()
    {
        var scout = StartIsland();
        var gun = Gun(scout, 1);
        var slot = PocketFlare(scout);
        Frames(1);

        // Pressing secondary with a loadable flare in a pocket moves it into the gun, taking it
        // from one to two, and empties the slot.
        scout.input.useSecondaryWasPressed = true;
        Frames(1);

        Assert.Equal(2, Loaded(gun));
        Assert.True(slot.IsEmpty());
    }

    [Fact]
    public void ShotCoolsDownForOneSecond()
    {
        var scout = StartIsland();
        var gun = Gun(scout, 3);
        Frames(1);

        gun.FinishCastPrimary();
        Assert.Equal(2, Loaded(gun));
        // A frame passes so that usability reflects the shot before it is read.
        Frames(1);
        Assert.False(gun.overrideUsability.Value);
        // A use while cooling fires nothing.
        gun.FinishCastPrimary();
        Assert.Equal(2, Loaded(gun));

        Seconds(1f);
        Assert.True(gun.overrideUsability.Value);
        gun.FinishCastPrimary();
        Assert.Equal(1, Loaded(gun));
    }

    [Theory]
    [InlineData(false, 3, null, 0f, "Off")]
    [InlineData(true, -2, null, 0f, "Empty")]
    [InlineData(true, 2, 10f, 10.4f, "Cooling")]
    [InlineData(true, 2, 10f, 11f, "Ready")]
    [InlineData(true, 2, null, 0f, "Ready")]
    public void GunStateFromSettingMagazineAndLastShot(bool enabled, int loaded, float? lastShot, float now, string state)
    {
        // Disabled wins over any magazine, and a count of zero or below reads Empty. A shot 0.4 s
        // ago is still cooling, while one 1 s ago is not.
        Assert.Equal(state, FlareGunRules.State(enabled, loaded, lastShot, now).ToString());
    }

    [Theory]
    [InlineData(false, 0, true, "Off")]
    [InlineData(true, 9, true, "Full")]
    [InlineData(true, 2, true, "Load")]
    [InlineData(true, 2, false, "NoFlare")]
    public void LoadStateFromSettingMagazineAndAmmo(bool enabled, int loaded, bool hasFlare, string state)
    {
        // Nine counts as full, as three does in the scene. Below that, a usable flare chooses Load
        // over NoFlare.
        Assert.Equal(state, FlareGunRules.Load(enabled, loaded, hasFlare).ToString());
    }

    [Theory]
    [InlineData(null, 5f, 0f, true)]
    [InlineData(10f, 10.4f, 0.6f, false)]
    [InlineData(10f, 10.75f, 0.25f, true)]
    [InlineData(10f, 12f, 0f, true)]
    public void CooldownAndLoadWait(float? last, float now, float coolingLeft, bool mayLoad)
    {
        // Cooling left is one second less the time since the shot, never below zero. The client's
        // ask and the host's check agree: both refuse with 0.6 s left and allow with 0.25 s left.
        Assert.Equal(coolingLeft, FlareGunRules.CoolingLeft(last, now), 4);
        Assert.Equal(mayLoad, FlareGunRules.MayAskToLoad(last, now));
        Assert.Equal(mayLoad, FlareGunRules.HostAccepts(last, now));
    }
}
