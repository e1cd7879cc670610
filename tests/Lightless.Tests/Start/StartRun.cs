using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Lightless.Tests;

/// <summary>The night island the start tests load the plug-in on: a local scout with a lit lantern and the Scoutmaster.</summary>
public abstract class StartRun : ModRun
{
    protected Character Scout;
    protected Lantern Lantern;
    protected Scoutmaster Master;

    protected void Night(float hour = 23f)
    {
        GameScene.Island(hour);
        Scout = GameScene.Scout("Scout", Vector3.zero, local: true);
        Lantern = GameScene.Hold(Scout, "Lantern").GetComponent<Lantern>();
        Lantern.lit = true;
        Master = GameScene.Scoutmaster(new Vector3(40f, 0f, 40f));
    }

    /// <summary>The config file as a user left it before the start.</summary>
    protected void WriteConfig(string text) => File.WriteAllText(ConfigFile, text);

    /// <summary>Every object the mod names as its own ("Lightless.*"), active or not.</summary>
    protected static List<GameObject> ModMade() =>
        Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Select(t => t.gameObject).Where(go => go.name.StartsWith("Lightless.")).ToList();

    protected static GameObject Named(string name) => ModMade().FirstOrDefault(go => go.name == name);
}
