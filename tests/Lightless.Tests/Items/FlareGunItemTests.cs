/*
 * Checks the flare gun as an item: a clone of the game's Rope Shooter with its grapple removed,
 * prompts that show the magazine, and firing that reuses the Rope Shooter's shot effects. HoldGun
 * starts an island, puts the gun in the scout's hand and writes the loaded count into its
 * LuggageCount entry. It then lets two frames pass so the prompts pick the count up.
 */
using UnityEngine;
using Xunit;

namespace Lightless.Tests.Items;

public class FlareGunItemTests : ItemsRun
{
    Character _scout;

    // The flare gun in hand with that many flares in its magazine.
    Item HoldGun(int loaded)
    {
        _scout = StartIsland();
        var gun = GameScene.Hold(_scout, "FlareGun");
        gun.data.RegisterEntry(DataEntryKey.LuggageCount, new IntItemData { Value = loaded });
        Frames(2);
        return gun;
    }

    [Fact]
    public void ClonedFromTheRopeShooterWithItsGrappleRemoved()
    {
        WriteConfig();
        GameScene.Island(23f);
        Load();
        Frames(1);

        var gun = Prefab("FlareGun");
        Assert.NotEqual(GameItems.Prefab("RopeShooter").itemID, gun.itemID);
        Assert.Empty(gun.GetComponentsInChildren<RopeShooter>(true));
        // Every item action left is the plain animation player, so no vanilla action can fire a
        // rope.
        foreach (var action in gun.GetComponentsInChildren<ItemActionBase>(true))
            Assert.IsType<Action_PlayItemAnimation>(action);
        // The vanilla gun keeps its grapple.
        Assert.NotNull(GameItems.Prefab("RopeShooter").GetComponent<RopeShooter>());
        Assert.True(gun.UIData.hasSecondInteract);
    }

    [Theory]
    [InlineData(2, "fire (2/3)")]
    [InlineData(0, "empty")]
    public void ItsPromptShowsTheLoadedCount(int loaded, string prompt)
    {
        HoldGun(loaded);

        // The main prompt counts out of three and reads empty at zero; with no flare carried, the
        // secondary prompt reads no flares.
        Assert.Equal(prompt, LocalizedText.GetText(Gui.itemPromptMain.text));
        Assert.True(Gui.itemPromptMain.gameObject.activeSelf);
        Assert.Equal("no flares", LocalizedText.GetText(Gui.itemPromptSecondary.text));
    }

    [Fact]
    public void FiringPlaysTheVanillaShotEffectsAtItsMuzzle()
    {
        var gun = HoldGun(1);
        var gunshot = gun.transform.Find("RopeCannon/VFX_Gunshot").GetComponent<ParticleSystem>();
        var fumes = gun.transform.Find("RopeCannon/VFX_Fumes").GetComponent<ParticleSystem>();
        // Both systems are stopped first, so isPlaying afterwards can only come from the shot.
        gunshot.Stop();
        fumes.Stop();
        // The sound is the one on the vanilla Rope Shooter prefab, so its play count shows the
        // clone reuses it.
        var sound = GameItems.Prefab("RopeShooter").GetComponent<RopeShooter>().shotSound[0];
        var plays = sound.playCount;

        gun.FinishCastPrimary();

        Assert.True(gunshot.isPlaying);
        Assert.True(fumes.isPlaying);
        Assert.Equal(plays + 1, sound.playCount);
        // The sound plays at the gun's position, while the particle effects sit at the muzzle.
        Assert.Equal(gun.transform.position, sound.lastPosition);
        // The effects sit at the muzzle, where the round leaves.
        var muzzle = gun.transform.Find("SpawnPoint").position;
        Assert.True(Vector3.Distance(muzzle, gunshot.transform.position) < 1e-4f);
        Assert.True(Vector3.Distance(muzzle, fumes.transform.position) < 1e-4f);
    }
}
