/*
 * Checks that the lantern the local scout holds has the renderer on its light particle kept off
 * while the mod runs. Another scout's lantern and a dropped lantern keep their glare, and the
 * HideHeldLanternGlare setting switches the behaviour off. Each test builds an island, lights the
 * lanterns through Glare, loads the mod and steps frames before asserting.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class DarknessHeldLanternGlareTests : ModRun
{
    /// <summary>
    /// Marks the lantern lit so its glare would show, then returns the renderer of its light
    /// particle, which is the switch the tests watch.
    /// </summary>
    static ParticleSystemRenderer Glare(Item lantern)
    {
        var component = lantern.GetComponent<Lantern>();
        component.lit = true;
        return component.lightParticle.GetComponent<ParticleSystemRenderer>();
    }

    [Fact]
    public void TheLanternInYourOwnHandHidesItsGlareUntilStop()
    {
        GameScene.Island();
        var own = Glare(GameScene.Hold(GameScene.Scout("Me", Vector3.zero, local: true), "Lantern"));
        var friend = Glare(GameScene.Hold(GameScene.Scout("Friend", new Vector3(3f, 0f, 0f)), "Lantern"));

        Load();
        Frames(2);
        Assert.False(own.enabled);
        Assert.True(friend.enabled);

        // The game switching it back on is undone the next frame.
        own.enabled = true;
        // One frame is enough for the mod to turn it off again, so the hiding is reapplied each
        // frame, not only at load.
        Frames(1);
        Assert.False(own.enabled);

        Unload();
        // Unloading leaves the renderer enabled again.
        Assert.True(own.enabled);
    }

    [Fact]
    public void ADroppedLanternShowsItsGlareAgain()
    {
        GameScene.Island();
        var scout = GameScene.Scout("Me", Vector3.zero, local: true);
        var own = Glare(GameScene.Hold(scout, "Lantern"));
        Load();
        Frames(1);
        Assert.False(own.enabled);

        // Clearing the current item stands for dropping the lantern, and the glare returns on the
        // next frame.
        scout.data.currentItem = null;
        Frames(1);

        Assert.True(own.enabled);
    }

    [Fact]
    public void TheGlareStaysWithHideHeldLanternGlareOff()
    {
        // The config is written before Load, so the mod starts with the setting off.
        File.WriteAllText(ConfigFile, "[Darkness]\nHideHeldLanternGlare = false\n");
        GameScene.Island();
        var own = Glare(GameScene.Hold(GameScene.Scout("Me", Vector3.zero, local: true), "Lantern"));

        Load();
        Frames(2);

        Assert.True(own.enabled);
    }
}
