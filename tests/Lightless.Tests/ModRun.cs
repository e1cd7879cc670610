using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

// The engine and the game are static, as in the real game, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lightless.Tests;

/// <summary>
/// A fresh stand-in engine with its config folder in a temporary place, and the plug-in loaded the way
/// the host loads it: a GameObject with the Plugin added, then frames. Unloaded after each test.
/// </summary>
public abstract class ModRun : IDisposable
{
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "lightless-tests-" + Guid.NewGuid().ToString("N"));
    protected readonly List<string> Logged = [];
    protected GameObject Host;

    protected ModRun()
    {
        Engine.Reset();
        Directory.CreateDirectory(ConfigDir);
        Paths.ConfigPath = ConfigDir;
        ManualLogSource.Logged += OnLogged;
    }

    protected string ConfigFile => Path.Combine(ConfigDir, Plugin.Id + ".cfg");

    void OnLogged(string level, string source, object data) => Logged.Add($"{level}: {data}");

    protected void Load()
    {
        Host = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(Host);
        Host.AddComponent<Plugin>();
    }

    protected void Unload()
    {
        UnityEngine.Object.Destroy(Host);
        Host = null;
        Engine.Step();
    }

    // The named item put straight into a pocket (the given one, else the first empty one) with data of its own.
    protected static ItemSlot Pocket(Character scout, string itemName, int? index = null)
    {
        Assert.True(ItemDatabase.TryGetItem(itemName, out var prefab), itemName);
        var slot = index is int i ? scout.player.itemSlots[i] : scout.player.itemSlots.First(s => s.IsEmpty());
        slot.prefab = prefab;
        slot.data = new ItemInstanceData(Guid.NewGuid());
        return slot;
    }

    protected static void Frames(int count) => Engine.Run(count);

    protected static void Seconds(float seconds) => Engine.RunFor(seconds);

    public void Dispose()
    {
        if (Host != null) Unload();
        ManualLogSource.Logged -= OnLogged;
        Engine.Reset();
        try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
    }
}
