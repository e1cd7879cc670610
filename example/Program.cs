// The host's part, on the stand-ins: a small night scene on the island, then the plug-in loaded the
// way BepInEx loads it (a GameObject, the Plugin component added, Update each frame, OnDestroy at
// unload). Nothing here does the mod's work.
using System;
using System.IO;
using BepInEx;
using UnityEngine;

int frames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 600;

Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "lightless-example-config");
Directory.CreateDirectory(Paths.ConfigPath);

GameScene.Island(hour: 23f);
var local = GameScene.Scout("Scout (local)", Vector3.zero, local: true);
var lantern = GameScene.Hold(local, "Lantern").GetComponent<Lantern>();
lantern.lit = true;
GameScene.Scout("Scout (other)", new Vector3(6f, 0f, 4f));
GameScene.Campfire(new Vector3(-12f, 0f, 10f), lit: true);
GameScene.Luggage(new Vector3(4f, 0f, -6f));
GameScene.Scoutmaster(new Vector3(40f, 0f, 40f));
Engine.Step();

// BepInEx: a GameObject that lives across scenes, with the plug-in on it.
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Lightless.Plugin>();

Engine.Run(frames);
Console.WriteLine($"[example] {frames} frames run; lantern fuel {lantern.fuel:0.0}, light {lantern.lanternLight.intensity:0.00}, " +
    $"sun {(GameScene.DayNight.sun.enabled ? "on" : "off")}, ambient {RenderSettings.ambientLight}");

UnityEngine.Object.Destroy(manager);
Engine.Step();
Console.WriteLine($"[example] unloaded; engine errors: {Engine.Errors.Count}");
return Engine.Errors.Count == 0 ? 0 : 1;
