/*
 * Scene tests for the heartbeat sound. Fear is pinned with HoldFear and time is run. The one-shot
 * counters on the created AudioSource then give its beat rate, volume, mixer routing and the
 * generated clip's shape.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace Lightless.Tests;

public class FearHeartbeatTests : FearScene
{
    [Fact]
    public void TheHeartbeatQuickensAndSwellsWithTheDread()
    {
        LoadInTheDark();
        var sfx = new AudioMixerGroup();
        SFX_Player.instance.defaultMixerGroup = sfx;

        HoldFear(0.3f);                                   // dread 0.35: 60 bpm
        Run(1f);
        var source = Find("Lightless.FearHeartbeat").GetComponent<AudioSource>();
        // Counting starts after a settling second, so the source's start-up stays out. At 60 bpm,
        // six seconds give about six beats.
        int start = source.oneShotCount;
        Run(6f);
        int slow = source.oneShotCount - start;
        float slowVolume = source.lastOneShotVolumeScale;

        HoldFear(0.99f);                                  // dread 0.99: about 109 bpm
        Run(2f);
        start = source.oneShotCount;
        Run(6f);
        int fast = source.oneShotCount - start;

        Assert.InRange(slow, 5, 7);
        Assert.InRange(fast, 10, 12);
        // The volume scale is 0.6 times the dread: 0.6 × 0.35 = 0.21.
        Assert.Equal(0.6f * 0.35f, slowVolume, 3);
        Assert.Equal(0.6f * 0.99f, source.lastOneShotVolumeScale, 2);
        Assert.Same(sfx, source.outputAudioMixerGroup);
        Assert.Equal(0f, source.spatialBlend);

        // The clip: half a second, normalised to 0.9, its second thump at 0.16 s.
        var clip = source.lastOneShotClip;
        Assert.Equal(22050, clip.samples);
        var samples = new float[clip.samples];
        clip.GetData(samples, 0);
        // Converts seconds to sample indexes at 44,100 a second, so the 22,050 samples are half a
        // second. It returns the loudest absolute sample in the window.
        float Peak(float from, float to) => samples.Skip((int)(from * 44100)).Take((int)((to - from) * 44100)).Max(Math.Abs);
        Assert.Equal(0.9f, Peak(0f, 0.5f), 3);
        Assert.True(Peak(0.16f, 0.22f) > 2f * Peak(0.12f, 0.16f));
    }

    [Fact]
    public void NoHeartbeatAtVolumeZero()
    {
        LoadInTheDark();
        Plugin.Settings.FearHeartbeatVolume.Value = 0f;
        HoldFear(0.99f);
        Run(1f);
        Assert.Null(Find("Lightless.FearHeartbeat"));
    }
}
