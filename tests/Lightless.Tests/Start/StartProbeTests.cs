/*
 * Calls the console probe methods for the stalker, the hunt level, the steps, the claws and the
 * form after a started load. Each test checks both the reply string and the scene state the probe
 * changes. Started writes an optional config, builds the night scene, loads and runs 30 frames.
 * After a probe the test advances frames or seconds before reading the effect, because the parts
 * act on later frames.
 */
using System.Linq;
using System.Threading;
using Lightless.Dread;
using Lightless.Fear;
using Lightless.Lighting;
using Lightless.Stalker;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Lightless.Tests;

/// <summary>The console commands, each called after the plug-in has started on the night island.</summary>
public class StartProbeTests : StartRun
{
    /// <summary>
    /// The config is written before Night and Load so that the load reads it.
    /// </summary>
    void Started(string config = null)
    {
        if (config != null) WriteConfig(config);
        Night();
        Load();
        Frames(30);
    }

    /// <summary>
    /// Straight-line distance in metres from a component to the local scout.
    /// </summary>
    float FromScout(Component c) => Vector3.Distance(c.transform.position, Scout.transform.position);

    [Fact]
    public void StalkerSummonBringsItOutNearTheLocalScout()
    {
        Started();
        // Before any summon the stalker is hidden and not out.
        Assert.StartsWith("host; Hidden", StalkerProbe.Status());
        Assert.False(StalkerBrain.IsOut);

        Assert.StartsWith("appearing: host; Lurk", StalkerProbe.Summon());
        Frames(30);

        Assert.True(StalkerBrain.IsOut);
        // The summoned body lands between 5 and 40 m from the scout.
        Assert.InRange(FromScout(Master), 5f, 40f);
        Assert.Contains("; at (", StalkerProbe.Status());
        Assert.Contains("Info: Stalker: appears for Scout (summoned), hunt 0.00, close call (grab chance 0.30).", Logged);
    }

    [Fact]
    public void StalkerFryBurnsItAwayAndParksIt()
    {
        // With FryMaxSeconds = 1, two seconds after the fry the stalker is no longer out and its
        // body is parked.
        Started("[Stalker]\nFryMaxSeconds = 1\n");
        StalkerProbe.Summon();
        Frames(10);

        Assert.StartsWith("host; Fried", StalkerProbe.Fry());
        Assert.Contains(Logged, l => l.StartsWith("Info: Stalker: fried by Scout"));
        Seconds(2f);

        Assert.False(StalkerBrain.IsOut);
        Assert.True(StalkerBrain.IsParked(StalkerBrain.Body));
    }

    [Fact]
    public void StalkerSnuffPutsTheLocalLanternOutForTheSetTimeAndItsSpotGoesDark()
    {
        // The warning lasts 1 s, so at 1.5 s the lantern is out. The dark lasts 3 s, so 3 s later
        // (4.5 s in) the lantern is lit again.
        Started("[Stalker]\nSnuffWarnSeconds = 1\nSnuffSeconds = 3\n");
        var light = Lantern.lanternLight;
        Assert.False(StalkerProbe.DarkAt(Scout.Center));
        // A point far from the lantern reads dark. This is the baseline the lit scout centre is
        // compared with.
        Assert.True(StalkerProbe.DarkAt(new Vector3(80f, 1f, 80f)));

        Assert.Equal("snuff: Scout Warning", StalkerProbe.Snuff());
        Seconds(1.5f);
        Assert.Equal(0f, light.intensity);
        Assert.True(StalkerProbe.DarkAt(Scout.Center));
        Assert.Contains("snuff: Scout Out", StalkerProbe.Status());

        Seconds(3f);
        Assert.True(light.intensity > 0f);
        Assert.False(StalkerProbe.DarkAt(Scout.Center));
        Assert.True(Lantern.lit);
    }

    [Fact]
    public void StalkerScarePlaysTheStingAndTheDarkPulse()
    {
        Started();

        Assert.Equal("scare played", StalkerProbe.Scare());
        Frames(3);

        // The scare's holder is found by name and carries both the audio source for the sting and
        // the Volume for the dark pulse.
        var holder = Named("Lightless.StalkerScare");
        Assert.NotNull(holder.GetComponent<AudioSource>().lastOneShotClip);
        var volume = holder.GetComponent<Volume>();
        Assert.True(volume.enabled && volume.weight > 0.5f);
        Assert.Contains("Info: Stalker: scare (test).", Logged);
        // Within 1.5 s the pulse has ended and its Volume is disabled.
        Seconds(1.5f);
        Assert.False(volume.enabled);
    }

    [Fact]
    public void StalkerPrepHoldsFearOffUntilUnprep()
    {
        Started();
        // The lantern is put out and the hunt level is raised to 0.6, so the checks below show
        // that prep holds both at 0.
        Lantern.lit = false;
        HuntProbe.Set(0.6f);

        Assert.Equal("fear off (in memory), hunt level 0", StalkerProbe.Prep());
        Assert.Equal("fear off (prep), hunt level 0.00", StalkerProbe.PrepState());
        Assert.Equal(0f, Hunt.Level);
        Seconds(1f);
        Assert.Equal(0f, FearDriver.Meter.Value);

        // Once released, the dark lantern drives fear above 0 within a second.
        Assert.Equal("fear back to its setting", StalkerProbe.Unprep());
        Seconds(1f);
        Assert.True(FearDriver.Meter.Value > 0f);
        Assert.Equal("fear on, hunt level 0.00", StalkerProbe.PrepState());
        Assert.Equal("Flashlight", StalkerProbe.PrepItem());
    }

    [Fact]
    public void TheStalkerCommandsRefuseWhileTheStalkerIsOff()
    {
        // With the stalker off, every command replies with its own refusal, and prep still turns
        // fear off. SnuffSeconds = 0 gets the snuff refused for its zero time.
        Started("[Stalker]\nEnabled = false\nSnuffSeconds = 0\n");

        Assert.Equal("not active (Darkness or Stalker off, or not on the island)", StalkerProbe.Status());
        Assert.Equal("stalker not active", StalkerProbe.Summon());
        Assert.Equal("stalker not active", StalkerProbe.Fry());
        Assert.Equal("fear off (in memory), hunt level not running", StalkerProbe.Prep());
        Assert.Equal("hunt levels are not tracked (needs the island, Stalker and Darkness enabled and a local character)", HuntProbe.Set(0.5f));
        Assert.Equal("no stalker body", StalkerStepsProbe.Status());
        Assert.Equal("Stalker SnuffSeconds is 0", StalkerProbe.Snuff());
        Frames(2);
        // Nothing changed the scene: the lantern keeps intensity 4, and the Scoutmaster stays
        // enabled because no stalker took it over.
        Assert.Equal(4f, Lantern.lanternLight.intensity);
        Assert.True(Master.enabled);
    }

    [Theory]
    [InlineData(0.5f, "0.50", "local publishes: 50 %", 50)]
    [InlineData(-1f, "0.00", "local publishes: nothing", 0)]
    public void HuntSetStoresAndPublishesTheLocalLevel(float level, string stored, string published, int percent)
    {
        Started();

        Assert.Equal($"local hunt level set to {stored}", HuntProbe.Set(level));

        // Invariant culture makes "0.50" parse the same in every locale.
        Assert.Equal(float.Parse(stored, System.Globalization.CultureInfo.InvariantCulture), Hunt.Level);
        var text = HuntProbe.Describe();
        Assert.Contains(published, text);
        Assert.Contains($"Scout (local): level {stored} alone=False [published {percent} %]", text);
        Assert.StartsWith("enabled=True darkness=True fearActive=True onIsland=True inRoom=True", text);
    }

    // Steps and claws share a path: a sound 5 m behind the camera from the part's own source, counted by its status.
    [Theory]
    [InlineData("steps", "Lightless.StalkerSteps", "step 5 m behind the camera at volume 0.80", "steps played 1", 0.1f)]
    [InlineData("claws", "Lightless.StalkerClaws", "heavy claw strike 5 m behind the camera at volume 0.80", "strikes played 1", 1.6f)]
    public void StepsAndClawsPlayOneSoundBehindTheCamera(string probe, string holder, string reply, string status, float height)
    {
        // Both probes must place one sound 5 m from the camera across the ground, at the part's
        // own height: 0.1 for steps and 1.6 for claws. Exactly one source under the holder may
        // have played.
        Started();
        var camera = MainCamera.instance.cam.transform;

        Assert.Equal(reply, probe == "steps" ? StalkerStepsProbe.Play() : StalkerClawsProbe.Play(true));

        var source = Assert.Single(Named(holder).GetComponentsInChildren<AudioSource>(), s => s.oneShotCount == 1);
        Assert.NotNull(source.lastOneShotClip);
        // The distance is measured with y zeroed, so height does not count. For example, a camera
        // at z 0 and a source at z -5 give 5.
        Assert.Equal(5f, Vector3.Distance(new Vector3(camera.position.x, 0f, camera.position.z), new Vector3(source.transform.position.x, 0f, source.transform.position.z)), 3);
        Assert.Equal(height, source.transform.position.y, 3);
        // "Behind" is checked only as a smaller z than the camera's.
        Assert.True(source.transform.position.z < camera.position.z);
        Assert.Contains(status, probe == "steps" ? StalkerStepsProbe.Status() : StalkerClawsProbe.Status());
    }

    [Theory]
    [InlineData("steps")]
    [InlineData("claws")]
    public void StepsAndClawsRefuseAtZeroVolume(string probe)
    {
        // StepVolume = 0 makes the claws refuse as well, so both probes read that one setting.
        Started("[Stalker]\nStepVolume = 0\n");

        Assert.Equal("Stalker StepVolume is 0.", probe == "steps" ? StalkerStepsProbe.Play() : StalkerClawsProbe.Play(false));
    }

    [Fact]
    public void FormStatusFollowsTheFormFromParkedToShown()
    {
        Started();
        // The true argument also finds the renderer under an inactive child.
        var renderer = Named("Lightless.StalkerForm").GetComponentInChildren<SkinnedMeshRenderer>(true);
        // While parked the form is on but its renderer is off. Summoning shows it within 5 frames.
        Assert.StartsWith("on, hidden while parked; setting on, twitch 0.5; 4190 triangles", StalkerFormProbe.Status());
        Assert.False(renderer.enabled);

        StalkerProbe.Summon();
        Frames(5);

        Assert.StartsWith("on, shown;", StalkerFormProbe.Status());
        Assert.True(renderer.enabled);
    }

    [Fact]
    public void FormStatusSaysOffWhenTheFormSettingIsOff()
    {
        Started("[Stalker]\nForm = false\n");

        // With Form off no holder is made, so Named returns null.
        Assert.StartsWith("off; setting off", StalkerFormProbe.Status());
        Assert.Null(Named("Lightless.StalkerForm"));
    }
}
