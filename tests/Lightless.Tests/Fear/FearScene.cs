using System;
using System.Collections.Generic;
using System.Diagnostics;
using Lightless.Fear;
using UnityEngine;

namespace Lightless.Tests;

/// <summary>A night island with the local scout standing in the dark and the mod loaded, fear quickened.</summary>
public abstract class FearScene : ModRun
{
    protected Character Scout;

    protected void LoadInTheDark(Vector3 at = default, bool stalker = false)
    {
        GameScene.Island(hour: 23f);
        Scout = GameScene.Scout("Scout", at, local: true);
        if (stalker) GameScene.Scoutmaster(new Vector3(40f, 0f, 40f));
        Load();
        Plugin.Settings.FearSecondsToMax.Value = 5f;
        Plugin.Settings.GrantStartingLight.Value = false;
    }

    /// <summary>Holds the meter at a level through the mod's own debug lever.</summary>
    protected static void HoldFear(float level) => Plugin.Settings.DebugForceFear.Value = level;

    /// <summary>Game seconds in large frames, for parts that are frame-rate independent.</summary>
    protected static void Run(float seconds) => Engine.RunFor(seconds, 0.05f);

    internal static FearMeter Meter => FearDriver.Meter;

    /// <summary>Frames until something is found: up to the game time, or longer while work off the main thread may still run.</summary>
    protected static T RunUntil<T>(Func<T> found, float gameSeconds, float wallSeconds = 0f) where T : class
    {
        var clock = Stopwatch.StartNew();
        float end = Time.time + gameSeconds;
        T result;
        while ((result = found()) == null && (Time.time < end || clock.Elapsed.TotalSeconds < wallSeconds))
            Engine.Step(0.05f);
        return result;
    }

    /// <summary>The meshes the mod draws in one frame.</summary>
    protected static List<DrawnMesh> OneFrameOfDraws()
    {
        Graphics.drawnMeshes.Clear();
        Engine.Step(0.05f);
        return new List<DrawnMesh>(Graphics.drawnMeshes);
    }

    protected static Transform Find(string name)
    {
        var go = GameObject.Find(name);
        return go != null ? go.transform : null;
    }
}
