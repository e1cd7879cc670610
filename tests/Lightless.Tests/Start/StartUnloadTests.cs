/*
 * Checks that Unload reverses what a load changed and that Load sweeps up what an earlier load
 * left. The tests compare the prefab, the light, the Scoutmaster, the ambient light and the hook
 * count before and after load and unload. They also load twice in a row, plant stale objects and
 * hand joints under the mod's names before a load, and run a quit after which the unload leaves
 * things for the next load.
 */
using System.Linq;
using Lightless.Dread;
using Lightless.Stalker;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class StartUnloadTests : StartRun
{
    /// <summary>
    /// Reads the lantern prefab each time, so the fuel check sees the prefab's value and not only
    /// that of live lanterns.
    /// </summary>
    static Lantern LanternPrefab => GameItems.Prefab("Lantern").GetComponent<Lantern>();

    /// <summary>
    /// Counts the patched methods owned by the plug-in's hook owner. The load test's table gives
    /// 1+1+2+2+1+2+2+1+2+1 = 15 while loaded.
    /// </summary>
    static int HookedCount() => HarmonyLib.Harmony.GetAllPatchedMethods()
        .Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains("MonoDetour.StandIn"));

    [Fact]
    public void TheUnloadRestoresWhatThePartsChangedAndDestroysWhatTheyMade()
    {
        // Fuel is set to 300 so that both the change and the return to the default of 600 are
        // visible.
        WriteConfig("[Loadout]\nLanternFuelSeconds = 300\n");
        Night();
        var range = Lantern.lanternLight.range;

        Load();
        Frames(60);
        DreadEyesProbe.Spawn();
        Frames(1);
        Assert.Equal(300f, LanternPrefab.startingFuel);
        // While loaded the lantern light's range grows by a quarter, for example from 10 to 12.5.
        // The unload must return it to the captured value.
        Assert.Equal(range * 1.25f, Lantern.lanternLight.range, 3);
        Assert.False(Master.enabled);
        Assert.NotEqual(GameScene.DayNight.nightAmbient, RenderSettings.ambientLight);
        Assert.Contains("Lightless.StalkerForm", ModMade().Select(go => go.name));
        Assert.Contains("Lightless.DreadEyes", ModMade().Select(go => go.name));

        // Everything below is checked straight after Unload, with no frame run in between.
        Unload();

        Assert.Equal(600f, LanternPrefab.startingFuel);
        Assert.Equal(range, Lantern.lanternLight.range, 3);
        Assert.True(Master.enabled);
        Assert.Null(Master.GetComponent<StalkerBody>());
        Assert.Equal(GameScene.DayNight.nightAmbient, RenderSettings.ambientLight);
        Assert.Empty(ModMade());
        Assert.Equal(0, HookedCount());
        Assert.Contains("Info: Plugin Lightless 0.6.0 unloaded!", Logged);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void ASecondLoadAfterAnUnloadWorks()
    {
        Night();
        Load();
        Frames(30);
        Unload();

        Load();
        Frames(30);

        Assert.Equal(2, Logged.Count(l => l == "Info: Plugin Lightless 0.6.0 is loaded!"));
        // A second load takes the Scoutmaster over again and builds exactly one form.
        Assert.Equal(2, Logged.Count(l => l == "Info: Stalker: took over the Scoutmaster."));
        Assert.False(Master.enabled);
        Assert.Equal(15, HookedCount());
        Assert.Single(ModMade(), go => go.name == "Lightless.StalkerForm");
        Assert.DoesNotContain(Logged, l => l.StartsWith("Error"));
        Assert.Empty(Engine.Errors);
    }

    // A previous load that never stopped (a reload over it) left its objects behind under the mod's names.
    [Theory]
    [InlineData("Lightless.RainStreaks", false)]
    [InlineData("Lightless.DreadEyes", false)]
    [InlineData("Lightless.FlareLight", true)]
    [InlineData("Lightless.ItemGlow", true)]
    [InlineData("Lightless.StalkerSteps", false)]
    [InlineData("Lightless.FearMeter", false)]
    public void TheLoadSweepsWhatAPreviousLoadLeft(string name, bool light)
    {
        Night();
        // Kept across scene loads like a real leftover. Some variants also get a Light, and the
        // sweep must remove those too.
        var stale = new GameObject(name);
        Object.DontDestroyOnLoad(stale);
        if (light) stale.AddComponent<Light>();

        Load();
        Frames(30);

        Assert.True(stale == null);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void TheLoadClearsHandJointsAPreviousLoadLeft()
    {
        Night();
        // The hand already holds one joint. A duplicate to the held lantern and one to a stray
        // body make three, and the load must keep only one, the one to the lantern.
        var hand = Scout.GetBodypartRig(BodypartType.Hand_R);
        var held = Lantern.item.rig;
        hand.gameObject.AddComponent<FixedJoint>().connectedBody = held;
        hand.gameObject.AddComponent<FixedJoint>().connectedBody = new GameObject("Stray").AddComponent<Rigidbody>();
        Assert.Equal(3, hand.GetComponents<FixedJoint>().Length);

        Load();
        Frames(1);

        var joint = Assert.Single(hand.GetComponents<FixedJoint>());
        Assert.Same(held, joint.connectedBody);
        Assert.Contains("Info: HandJoints: cleared 2 orphaned hand joint(s).", Logged);
    }

    // On quit the host stops nothing and leaves the hooks; the next load sweeps what it left.
    [Fact]
    public void AQuitLeavesThePartsAndTheNextLoadSweepsThem()
    {
        Night();
        Load();
        Frames(30);
        DreadEyesProbe.Spawn();
        var eyes = Named("Lightless.DreadEyes");

        // While the engine is quitting, Unload logs the quitting message and stops nothing: the
        // hooks stay at 15, the Scoutmaster stays taken and the eyes remain.
        Engine.Quit();
        Unload();

        Assert.Contains("Info: Plugin Lightless 0.6.0 unloaded (game quitting).", Logged);
        Assert.DoesNotContain("Info: Plugin Lightless 0.6.0 unloaded!", Logged);
        Assert.Equal(15, HookedCount());
        Assert.False(Master.enabled);
        Assert.True(eyes != null);

        // The next load sweeps the leftover eyes within two frames, and the normal Unload that
        // follows restores everything.
        Load();
        Frames(2);
        Assert.True(eyes == null);
        Unload();

        Assert.Equal(0, HookedCount());
        Assert.Empty(ModMade());
        Assert.True(Master.enabled);
        Assert.Empty(Engine.Errors);
    }
}
