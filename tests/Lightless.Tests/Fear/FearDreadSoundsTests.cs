/*
 * Checks the dread sounds: positional cues played from dark spots out of view once fear reaches
 * Uneasy, and the scheduling and synthesis behind them. The scene tests hold fear at set levels
 * and wait for a playing voice under the Lightless.DreadSounds holder. The rest call DreadSchedule
 * and DreadSynth directly to check gaps, choice of kind, side alternation, loudness, and clips
 * that repeat for the same seed.
 */
using System.Collections.Generic;
using System.Linq;
using Lightless.Dread;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace Lightless.Tests;

public class FearDreadSoundsTests : FearScene
{
    static AudioSource[] Voices()
    {
        var holder = Find("Lightless.DreadSounds");
        // Returns an empty array rather than null when the holder does not exist, so Assert.Empty
        // works before any cue.
        return holder != null ? holder.GetComponentsInChildren<AudioSource>() : new AudioSource[0];
    }

    [Fact]
    public void FromUneasyCuesSoundFromDarkSpotsOutOfView()
    {
        LoadInTheDark();
        var view = MainCamera.instance.transform;
        view.position = new Vector3(0f, 1.6f, 0f);                  // the view from the scout's eyes
        var sfx = new AudioMixerGroup();
        // The cue must be routed to this exact mixer group, compared by reference at the end.
        SFX_Player.instance.defaultMixerGroup = sfx;
        Plugin.Settings.DreadSoundInterval.Value = 2f;
        // The eyes are off, so only the sounds react to fear.
        Plugin.Settings.DreadEyesEnabled.Value = false;

        HoldFear(0.2f);                                             // Calm: nothing is made
        Run(2f);
        Assert.Empty(Voices());

        HoldFear(0.5f);
        // Polls for up to 10 s of game time for the first voice that is playing.
        var cue = RunUntil(() => Voices().FirstOrDefault(voice => voice.isPlaying), 10f, wallSeconds: 60f);

        Assert.NotNull(cue);
        Assert.Equal(1f, cue.spatialBlend);
        Assert.Same(sfx, cue.outputAudioMixerGroup);
        Assert.InRange(cue.volume, 0.01f, 0.7f);
        // The cue's position must lie outside the full field of view.
        Assert.False(MainCamera.PointWouldBeInFieldOfView(view.position, view.rotation, cue.transform.position, 1f));
        var clip = cue.lastOneShotClip ?? cue.clip;                 // steps play one-shots, the rest their clip
        var samples = new float[clip.samples];
        clip.GetData(samples, 0);
        // A clip of all zeros would be silent, so at least one non-zero sample shows the clip
        // holds sound.
        Assert.Contains(samples, sample => sample != 0f);
        Assert.Contains(Logged, line => line.StartsWith("Info: Dread: ") && line.Contains(" m, bearing "));
    }

    [Fact]
    public void NoCuesWhenTurnedOff()
    {
        LoadInTheDark();
        Plugin.Settings.DreadSoundsEnabled.Value = false;
        HoldFear(0.99f);
        Run(2f);
        Assert.Empty(Voices());
    }

    [Theory]
    [InlineData(30f, 0.35f, 30f)]
    [InlineData(30f, 1f, 10f)]
    public void CuesComeSoonerAsTheDreadGrows(float interval, float strength, float mean)
    {
        // With an interval of 30, strength 0.35 keeps the mean gap at 30 and full strength cuts it
        // to a third, 10. Draws of 0 and 1 spread the next gap from 0.6 to 1.4 of the mean, and a
        // draw of 0 puts the first gap at 0.4 of it.
        Assert.Equal(mean, DreadSchedule.MeanGap(interval, strength), 3);
        Assert.Equal(0.6f * mean, DreadSchedule.NextGap(mean, 0.0), 3);
        Assert.Equal(1.4f * mean, DreadSchedule.NextGap(mean, 1.0), 3);
        Assert.Equal(0.4f * mean, DreadSchedule.FirstGap(mean, 0.0), 3);
    }

    [Fact]
    public void StalkerStepsOnlyWithTheTremorAndNoKindTwiceRunning()
    {
        var draws = Enumerable.Range(0, 101).Select(i => i / 100.0).ToList();
        // Steps depend on the third argument: with 0, no draw across 0 to 1 picks them, and with 1
        // some draws do.
        Assert.DoesNotContain(draws, u => DreadSchedule.ChooseKind(null, 1f, 0f, u) == DreadSoundKind.StalkerSteps);
        Assert.Contains(draws, u => DreadSchedule.ChooseKind(null, 1f, 1f, u) == DreadSoundKind.StalkerSteps);
        foreach (var previous in DreadSchedule.Kinds)
            Assert.DoesNotContain(draws, u => DreadSchedule.ChooseKind(previous, 0.5f, 1f, u) == previous);
        // Without steps, draws across 0 to 1 reach all four of the other kinds.
        var kinds = new HashSet<DreadSoundKind>(draws.Select(u => DreadSchedule.ChooseKind(null, 0.5f, 0f, u)));
        Assert.Equal(4, kinds.Count);                               // footsteps, pebbles, breath, moan
    }

    [Theory]
    [InlineData(0, 0, 0.2, -1)]
    [InlineData(1, 1, 0.8, 1)]
    [InlineData(1, 2, 0.8, -1)]                                     // two in a row on one side: the other
    [InlineData(-1, 2, 0.2, 1)]
    public void SidesAlternateAfterTwo(int last, int run, double u, int side)
    {
        // After two cues in a row on one side the other side is forced; with no run to break, a
        // draw of 0.2 gives -1 and 0.8 gives 1.
        Assert.Equal(side, DreadSchedule.ChooseSide(last, run, u));
        // SideRun counts up when the side repeats and restarts at 1 when it changes.
        Assert.Equal(side == last ? run + 1 : 1, DreadSchedule.SideRun(last, run, side));
    }

    [Theory]
    [InlineData(0.175f, 0.3f)]
    [InlineData(0.35f, 0.6f)]
    [InlineData(1f, 1f)]
    public void CuesFadeInThenSwell(float level, float loudness)
    {
        // Loudness climbs in step with the level up to 0.35, where it is 0.6 (0.175 gives 0.3),
        // and reaches 1 at level 1.
        Assert.Equal(loudness, DreadSchedule.Loudness(level), 3);
    }

    [Fact]
    public void ClipsAreTheSameForASeedAndDifferAcrossSeeds()
    {
        // The same seed gives equal sample arrays, compared element by element, while a different
        // seed or a different voice gives another clip; the peak must lie between 0.05 and 1.
        var step = DreadSynth.Footstep(101);
        Assert.Equal(step, DreadSynth.Footstep(101));
        Assert.NotEqual(step, DreadSynth.Footstep(102));
        Assert.NotEqual(DreadSynth.Breath(301), DreadSynth.Whisper(311));
        Assert.InRange(step.Max(System.Math.Abs), 0.05f, 1f);
    }
}
