/*
 * Checks what loading and unloading the plug-in does to hooks, the config file and per-frame
 * ticking. Hooks are read back from Harmony's global patch registry by owner name and compared
 * with a table of hook classes and their target methods. The config is read as text after the
 * load. Ticks are counted by patching each part's tick method with a counting postfix, reached
 * through Plugin's private fields. Each test builds the night scene, loads and runs frames before
 * it looks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MonoDetour.HookGen;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class StartLoadTests : StartRun
{
    /// <summary>
    /// The owner the plug-in's hooks carry in Harmony's patch info. Hooked filters on it, so
    /// patches from other owners are ignored.
    /// </summary>
    const string HookOwner = "MonoDetour.StandIn";

    // Each hook class and the game methods it hooks.
    public static TheoryData<string, string[]> HookClasses => new()
    {
        { "AirportHooks", ["AirportCheckInKiosk.BeginIslandLoadRPC"] },
        { "CampfireHooks", ["Campfire.Light_Rpc"] },
        { "CharacterHooks", ["Character.RPCA_ReviveAtPosition", "Character.UpdateVariablesFixed"] },
        { "CharacterItemsHooks", ["CharacterItems.AttachItem", "CharacterItems.UnAttachItem"] },
        { "GUIManagerHooks", ["GUIManager.UpdateItemPrompts"] },
        { "HazardHooks", ["StatusEmitter.Start", "AOE.Start"] },
        { "ItemHooks", ["Item.FinishCastPrimary", "Item.SetState"] },
        { "LanternHooks", ["Lantern.Update"] },
        { "LightingHooks", ["DayNightManager.UpdateCycle", "AmbienceManager.Update"] },
        { "LootHooks", ["LootData.PopulateLootData"] },
    };

    /// <summary>
    /// Hook classes are the plug-in assembly's types that carry MonoDetourTargetsAttribute
    /// directly, not through inheritance.
    /// </summary>
    static Type[] HookTypes() => typeof(Plugin).Assembly.GetTypes()
        .Where(t => t.IsDefined(typeof(MonoDetourTargetsAttribute), false)).ToArray();

    /// <summary>
    /// Each hooked method becomes "Type.Method", for example "Lantern.Update", which is the same
    /// form as the table's targets.
    /// </summary>
    static HashSet<string> Hooked() => Harmony.GetAllPatchedMethods()
        .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(HookOwner))
        .Select(m => m.DeclaringType.Name + "." + m.Name).ToHashSet();

    [Theory]
    [MemberData(nameof(HookClasses))]
    public void EveryHookClassHooksItsTargetsAtLoadAndUnhooksAtUnload(string hookClass, string[] targets)
    {
        // Single fails if no class has this name or if two do.
        var type = HookTypes().Single(t => t.Name == hookClass);
        var targetTypes = type.GetCustomAttributes<MonoDetourTargetsAttribute>().Select(a => a.TargetType.Name);
        // The attribute's target types must match the type part of the targets. For example,
        // CharacterHooks lists Character twice, and Distinct folds that into one.
        Assert.Equal(targetTypes.Order(), targets.Select(t => t.Split('.')[0]).Distinct().Order());
        Night();

        Load();
        Frames(2);
        var loaded = Hooked();
        Unload();
        var unloaded = Hooked();

        // Every target must be hooked while loaded and must be gone after Unload.
        Assert.All(targets, target => Assert.Contains(target, loaded));
        Assert.All(targets, target => Assert.DoesNotContain(target, unloaded));
    }

    [Fact]
    public void TheHookTableCoversEveryHookClassAndNothingElseIsHooked()
    {
        Night();
        Load();
        Frames(2);

        // The check runs both ways. The table names exactly the hook classes, and the union of its
        // targets is exactly the hooked set, so any extra hook fails.
        var table = HookClasses.Select(row => (string)row[0]).Order();
        Assert.Equal(table, HookTypes().Select(t => t.Name).Order());
        var all = HookClasses.SelectMany(row => (string[])row[1]).Order();
        Assert.Equal(all, Hooked().Order());
    }

    [Fact]
    public void TheLoadWritesEverySectionAndTheMigrationStamp()
    {
        Night();
        Load();
        Frames(2);

        var text = File.ReadAllText(ConfigFile);
        foreach (var section in new[] { "General", "Darkness", "Airport", "Fear", "Loadout", "Flare", "FlareGun", "ItemGlow",
                     "Flashlight", "Stand", "Refills", "CampfireSupplies", "Beach", "Stalker", "Dread", "Fireflies", "HazardGlow" })
            Assert.Contains($"[{section}]", text);
        Assert.Contains("ConfigVersion = 2", text);
        Assert.Contains("Enabled = true", text);
        Assert.Contains("Info: Plugin Lightless 0.6.0 is loaded!", Logged);
    }

    // Step 1 (below version 1) turns the refills off; step 2 (below 2) moves the stand; a stamped file is left alone.
    [Theory]
    [InlineData(0, "Disabled", false, -3.11f)]
    [InlineData(1, "Rare", true, -3.11f)]
    [InlineData(2, "Rare", true, 1.5f)]
    public void AnOlderConfigIsMigratedOnceAtLoad(int version, string batteries, bool recharge, float standRight)
    {
        // A minimal config with the given version stamp. Every other key keeps its default.
        WriteConfig($"[General]\nConfigVersion = {version}\n\n[Stand]\nRight = 1.5\n\n" +
                    "[Refills]\nBatteriesRarity = Rare\nCampfireRecharge = true\n");
        Night();

        Load();
        Frames(1);

        // At version 0 both steps run: the refills become Disabled and false, and Right goes from
        // 1.5 to -3.11. At version 1 only the move runs. At version 2 Rare, true and 1.5 stay as
        // written. The last argument of Assert.Equal is the number of decimal places.
        var settings = Plugin.Settings;
        Assert.Equal(batteries, settings.BatteriesRarity.Value.ToString());
        Assert.Equal(recharge, settings.CampfireRecharge.Value);
        Assert.Equal(standRight, settings.StandRight.Value, 3);
        var text = File.ReadAllText(ConfigFile);
        // The file is rewritten with stamp 2, so a later load skips both steps.
        Assert.Contains("ConfigVersion = 2", text);
        Assert.Contains($"BatteriesRarity = {batteries}", text);
    }

    /// <summary>
    /// Shared by the static postfix, and cleared before each counted window.
    /// </summary>
    static readonly List<string> Ticked = [];
    /// <summary>
    /// Harmony fills __originalMethod by its name with the patched method, so each call records the
    /// class that declares the tick.
    /// </summary>
    static void CountTick(MethodBase __originalMethod) => Ticked.Add(__originalMethod.DeclaringType.Name);

    // The host's parts as Plugin lists them: (name, tick).
    static List<(string Name, Delegate Tick)> Parts(Plugin plugin)
    {
        // Walks the private fields _host, _subsystems and _parts by name, then reads each part's
        // Name and Tick properties. Renaming any of them breaks this helper.
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
        var host = typeof(Plugin).GetField("_host", Flags).GetValue(plugin);
        var subsystems = host.GetType().GetField("_subsystems", Flags).GetValue(host);
        var parts = (System.Collections.IEnumerable)subsystems.GetType().GetField("_parts", Flags).GetValue(subsystems);
        return parts.Cast<object>().Select(p => ((string)p.GetType().GetProperty("Name").GetValue(p),
            (Delegate)p.GetType().GetProperty("Tick").GetValue(p))).ToList();
    }

    [Fact]
    public void EveryPartTicksOnceAFrameAfterTheLoadAndNotAfterTheUnload()
    {
        Night();
        Load();
        var ticking = Parts(Host.GetComponent<Plugin>()).Where(p => p.Tick != null).ToList();
        // 48 of the host's parts carry a tick. The others have none.
        Assert.Equal(48, ticking.Count);
        var harmony = new Harmony("Lightless.Tests.StartTicks");
        try
        {
            // Distinct patches a tick method shared by several parts only once.
            foreach (var tick in ticking.Select(p => p.Tick.Method).Distinct())
                harmony.Patch(tick, postfix: new HarmonyMethod(typeof(StartLoadTests).GetMethod(nameof(CountTick), BindingFlags.Static | BindingFlags.NonPublic)));
            Ticked.Clear();
            Frames(3);
            var counts = Ticked.GroupBy(n => n).ToDictionary(g => g.Key, g => g.Count());
            // Counts are keyed by the declaring class name, so each ticking part's class must show
            // exactly 3 calls over 3 frames. Two ticking parts whose methods share a class would
            // read 6 and fail.
            Assert.All(ticking, p => Assert.Equal(3, counts.GetValueOrDefault(p.Tick.Method.DeclaringType.Name)));

            // The counting patches stay on after Unload, so an empty list shows the host no longer
            // calls the ticks.
            Unload();
            Ticked.Clear();
            Frames(2);
            Assert.Empty(Ticked);
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }
}
