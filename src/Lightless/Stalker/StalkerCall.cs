/*
 * Each Tick follows the stalker's out state and plays one of three synthesized whistles when it
 * comes out, unless it was last out within 20 seconds. While it is out, a looping drone fades
 * toward full volume; otherwise it fades toward silence and stops once it is silent. Ensure builds
 * the clips and sources lazily on a non-persistent holder that Owned tracks. Restore destroys them
 * and resets the state.
 */
using Common.Lifecycle;
using UnityEngine;

namespace Lightless.Stalker;

/// <summary>
/// The warning that comes with it: a whistle when it comes out, and while it
/// stays out, a low drone under the rest of the sound. Both play flat, not
/// from where it is.
/// </summary>
internal static class StalkerCall
{
    static readonly ModObjects Owned = new();
    static GameObject _holder;
    static AudioSource _whistleSource;
    static AudioSource _droneSource;
    static AudioClip[] _whistles;
    static AudioClip _drone;
    /// <summary>
    /// Starts at negative infinity so the first appearance always passes the 20-second test.
    /// </summary>
    static float _lastOut = float.NegativeInfinity;
    static bool _wasOut;
    /// <summary>
    /// Drone fade level from 0 to 1, multiplied by volume and DroneShare.
    /// </summary>
    static float _drone01;

    const string HolderName = "Lightless.StalkerCall";

    // The drone sits under the rest of the mix and fades in and out rather
    // than starting at full volume.
    const float DroneShare = 0.35f;
    /// <summary>
    /// At these rates the drone takes about 6.7 s to fade in fully and about 3.3 s to fade out.
    /// </summary>
    const float DroneFadeInPerSecond = 0.15f;
    const float DroneFadeOutPerSecond = 0.3f;

    // Coming back out soon after the last time is not a second announcement.
    const float SameEncounterSeconds = 20f;
    const int WhistleVariants = 3;

    public static void Tick()
    {
        var volume = Plugin.Settings.StalkerCallVolume.Value;
        // A zero volume counts as not out, so no whistle plays and the drone fades away.
        var isOut = StalkerBrain.IsOut && volume > 0f;

        // Builds the clips once a body exists, before the first appearance needs them.
        if (_drone == null && volume > 0f && StalkerBrain.Body != null)
        {
            Ensure();
        }

        // Whistles only on the rising edge, and only when more than 20 s of unscaled time has
        // passed since the last out frame. For example, if it was last out at 100 s and reappears
        // at 115 s, it stays silent.
        if (isOut && !_wasOut && Time.unscaledTime - _lastOut > SameEncounterSeconds)
        {
            Ensure();
            var whistle = _whistles[Random.Range(0, _whistles.Length)];
            _whistleSource.PlayOneShot(whistle, volume);
            Plugin.Log.LogInfo("Stalker: the whistle sounds.");
        }
        if (isOut)
        {
            _lastOut = Time.unscaledTime;
        }
        _wasOut = isOut;

        var fade = isOut ? DroneFadeInPerSecond : DroneFadeOutPerSecond;
        // The step per frame is the rate times the frame time, so the fade does not depend on
        // frame rate.
        _drone01 = Mathf.MoveTowards(_drone01, isOut ? 1f : 0f, fade * Time.unscaledDeltaTime);
        if (_drone01 <= 0f)
        {
            if (_droneSource != null && _droneSource.isPlaying)
            {
                _droneSource.Stop();
            }
            return;
        }
        Ensure();
        _droneSource.volume = volume * DroneShare * _drone01;
        if (!_droneSource.isPlaying)
        {
            _droneSource.Play();
        }
    }

    public static void Restore()
    {
        Owned.DestroyAll();
        _holder = null;
        _whistleSource = null;
        _droneSource = null;
        _whistles = null;
        _drone = null;
        _wasOut = false;
        _lastOut = float.NegativeInfinity;
        _drone01 = 0f;
    }

    static void Ensure()
    {
        if (_holder == null)
        {
            _holder = Owned.Holder(HolderName, persistent: false);
            _whistleSource = AddSource(false);
            _droneSource = AddSource(true);
            _droneSource.clip = _drone;
        }
        if (_whistles == null)
        {
            _whistles = new AudioClip[WhistleVariants];
            for (var i = 0; i < WhistleVariants; i++)
            {
                // Seeds 501, 502 and 503, one for each variant.
                _whistles[i] = MakeClip($"{HolderName}.Whistle{i}", StalkerSynth.Whistle(501 + i));
            }
        }
        if (_drone == null)
        {
            _drone = MakeClip($"{HolderName}.Drone", StalkerSynth.Drone());
            _droneSource.clip = _drone;
        }
        // Each source takes the game's default mixer group only if it has none yet; before the SFX
        // player exists, later Ensure calls try again.
        var mixer = SFX_Player.instance != null ? SFX_Player.instance.defaultMixerGroup : null;
        if (mixer != null)
        {
            _whistleSource.outputAudioMixerGroup ??= mixer;
            _droneSource.outputAudioMixerGroup ??= mixer;
        }
    }

    static AudioSource AddSource(bool loop)
    {
        var source = _holder.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        // A spatialBlend of 0 makes playback fully 2D.
        source.spatialBlend = 0f;
        source.bypassReverbZones = true;
        return source;
    }

    static AudioClip MakeClip(string name, float[] samples)
    {
        // Mono clip at the synth's sample rate, tracked so that Restore destroys it.
        var clip = Owned.Track(AudioClip.Create(name, samples.Length, 1, StalkerSynth.SampleRate, false));
        clip.SetData(samples, 0);
        return clip;
    }
}
