/*
 * Runs one full load, 60 frames and an unload on an island at hour 23, with a local scout holding
 * a lit lantern and the Scoutmaster 40 m out on both x and z. Afterwards it checks the load
 * message, the sun, the config stamp and an unload with no errors.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class StartTests : ModRun
{
    [Fact]
    public void LoadsRunsAndUnloadsOnANightIsland()
    {
        GameScene.Island(hour: 23f);
        var scout = GameScene.Scout("Scout", Vector3.zero, local: true);
        GameScene.Hold(scout, "Lantern").GetComponent<Lantern>().lit = true;
        GameScene.Scoutmaster(new Vector3(40f, 0f, 40f));

        Load();
        Frames(60);

        Assert.Contains("Info: Plugin Lightless 0.6.0 is loaded!", Logged);
        // While the plug-in is loaded, the sun light is disabled.
        Assert.False(GameScene.DayNight.sun.enabled);
        Assert.Contains("ConfigVersion = 2", File.ReadAllText(ConfigFile));

        Unload();
        Assert.Contains("Info: Plugin Lightless 0.6.0 unloaded!", Logged);
        Assert.Empty(Engine.Errors);
        Assert.DoesNotContain(Logged, line => line.StartsWith("Error"));
    }
}
