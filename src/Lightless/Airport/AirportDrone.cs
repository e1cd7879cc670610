using Common.Lifecycle;
using Lightless.Darkness;
using Lightless.Stalker;
using UnityEngine;

namespace Lightless.Airport;

/// <summary>
/// A low looping drone while the airport is dark, flat rather than from any point, through the
/// game's SFX mixer so its volume setting applies.
/// </summary>
internal static class AirportDrone
{
    private const string HolderName = "Lightless.AirportDrone";

    /// <summary>Full level in 4 s, silent in 2 s.</summary>
    private const float FadeInPerSecond = 0.25f;
    private const float FadeOutPerSecond = 0.5f;

    private static readonly ModObjects Owned = new();
    private static GameObject? _holder;
    private static AudioSource? _source;
    private static float _level;

    public static void Tick()
    {
        float volume = Plugin.Settings.AirportDroneVolume.Value;
        bool target = NightOverride.AirportDark && volume > 0f;

        _level = Mathf.MoveTowards(_level, target ? 1f : 0f,
            (target ? FadeInPerSecond : FadeOutPerSecond) * Time.unscaledDeltaTime);
        // Once faded out the drone stops; nothing is built until it is wanted.
        if (_level <= 0f)
        {
            if (_source != null && _source.isPlaying) _source.Stop();
            return;
        }

        Ensure();
        _source!.volume = volume * _level;
        if (!_source.isPlaying) _source.Play();
    }

    public static void Restore()
    {
        Owned.DestroyAll();
        _holder = null;
        _source = null;
        _level = 0f;
    }

    private static void Ensure()
    {
        if (_holder == null || _source == null)
        {
            Owned.DestroyAll();
            _holder = Owned.Holder(HolderName);
            _source = _holder.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = true;
            _source.spatialBlend = 0f;
            _source.bypassReverbZones = true;

            float[] samples = StalkerSynth.Drone();
            // Mono at 44100 Hz; tracked so Restore destroys it.
            var clip = Owned.Track(AudioClip.Create($"{HolderName}.Drone", samples.Length, 1, StalkerSynth.SampleRate, false));
            clip.SetData(samples, 0);
            _source.clip = clip;
        }

        // Checked on each call until the SFX player exists.
        var mixer = SFX_Player.instance != null ? SFX_Player.instance.defaultMixerGroup : null;
        if (mixer != null) _source.outputAudioMixerGroup ??= mixer;
    }
}
