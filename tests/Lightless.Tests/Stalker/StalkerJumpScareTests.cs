/*
 * Checks the jump scare a client plays on a host lunge event. A post-processing volume pulses with
 * vignette and full desaturation, the camera shakes once and the sting plays. The pulse must be
 * gone 1.1 s later, and ScareStrength 0 suppresses all of it.
 */
using Lightless.Stalker;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using static Lightless.Tests.StalkerKit;

namespace Lightless.Tests;

public class StalkerJumpScareTests : ModRun
{
    GamefeelHandler Join(params string[] config)
    {
        Config(ConfigFile, config);
        JoinAsClient();
        GameScene.Island();
        Me(Vector3.zero);
        var shake = new GameObject("GamefeelHandler").AddComponent<GamefeelHandler>();
        Load();
        return shake;
    }

    [Fact]
    public void ALungePulsesTheScreenShakesTheCameraAndStings()
    {
        var shake = Join();

        // A lunge carries no payload beyond its tag.
        FromHost(174, [StalkerEventCodec.LungeTag]);
        Frames(6);

        var pulse = Part<Volume>("Lightless.StalkerScare");
        Assert.True(pulse.enabled);
        // Six frames in, the pulse is at or near full weight.
        Assert.InRange(pulse.weight, 0.9f, 1f);
        Assert.True(pulse.sharedProfile.TryGet(out Vignette vignette) && vignette.intensity.overrideState);
        // Saturation −100 turns the screen fully grey.
        Assert.True(pulse.sharedProfile.TryGet(out ColorAdjustments colour) && colour.saturation.value == -100f);
        Assert.Equal(1, shake.shakeCount);
        Assert.Equal("Lightless.StalkerScare.Sting", Part<AudioSource>("Lightless.StalkerScare").lastOneShotClip.name);

        Seconds(1.1f);
        Assert.False(pulse.enabled);
    }

    [Fact]
    public void AtStrengthZeroThereIsNoScare()
    {
        var shake = Join("[Stalker]", "ScareStrength = 0");
        FromHost(174, [StalkerEventCodec.LungeTag]);
        Frames(2);
        // At strength zero no scare holder is built and no shake happens.
        Assert.Null(GameObject.Find("Lightless.StalkerScare"));
        Assert.Equal(0, shake.shakeCount);
    }
}
