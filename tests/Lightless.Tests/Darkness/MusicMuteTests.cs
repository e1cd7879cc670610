/*
 * Checks that audio sources sent to a mixer group named Music are muted while dark and unmuted on
 * unload. Sources in other groups, and sources the game had already muted, are left as they were.
 * Source builds an audio source with a throwaway mixer group that carries only the name the mod
 * matches on.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace Lightless.Tests;

public class DarknessMusicMuteTests : ModRun
{
    static AudioSource Source(string group, bool muted = false)
    {
        var source = new GameObject(group + " source").AddComponent<AudioSource>();
        source.outputAudioMixerGroup = new AudioMixerGroup { name = group };
        source.mute = muted;
        return source;
    }

    [Fact]
    public void MusicIsMutedWhileDarkAndUnmutedOnStop()
    {
        GameScene.Island();
        var music = Source("Music");
        var sfx = Source("SFX");
        var mutedByGame = Source("Music", muted: true);

        Load();
        Frames(1);
        Assert.True(music.mute);
        Assert.False(sfx.mute);

        // New music sources turn up all the time; the next scan catches them.
        var later = Source("Music");
        // The late source is inactive, yet the periodic rescan still finds it and mutes it.
        later.gameObject.SetActive(false);
        Seconds(0.6f);
        Assert.True(later.mute);

        Unload();
        Assert.False(music.mute);
        Assert.False(later.mute);
        // Only sources the mod muted itself are unmuted again.
        Assert.True(mutedByGame.mute); // not ours to unmute
    }

    [Fact]
    public void MusicPlaysWithMuteGameMusicOff()
    {
        File.WriteAllText(ConfigFile, "[Darkness]\nMuteGameMusic = false\n");
        GameScene.Airport();
        var music = Source("Music");

        Load();
        Frames(2);
        Assert.False(music.mute);

        // Switching the setting on mid-run takes effect on the next frame.
        Plugin.Settings.MuteGameMusic.Value = true;
        Frames(1);
        Assert.True(music.mute);
    }
}
