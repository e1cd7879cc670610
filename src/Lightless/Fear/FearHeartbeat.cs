using Common.Lifecycle;
using UnityEngine;
using UnityEngine.Audio;

namespace Lightless.Fear;

/// <summary>
/// A two-stage heartbeat that speeds up with the fear meter and is heard by the local player only.
/// Played through its own AudioSource on the SFX mixer group.
/// </summary>
internal static class FearHeartbeat
{
    private const string HolderName = "Lightless.FearHeartbeat";
    private const int SampleRate = 44100;

    /// <summary>One full lub-dub.</summary>
    private const float ClipSeconds = 0.5f;
    private const float SecondThumpAt = 0.16f;
    private const float SecondThumpGain = 0.6f;

    /// <summary>How fast the loudness follows the meter, up and down.</summary>
    private const float FadePerSecond = 0.5f;

    /// <summary>The objects this heartbeat created, destroyed together.</summary>
    private static readonly ModObjects Owned = new();

    private static GameObject? _holder;
    private static AudioSource? _source;
    private static AudioClip? _clip;

    /// <summary>
    /// Starting at MaxValue makes the first beat play as soon as the level rises.
    /// </summary>
    private static float _sinceBeat = float.MaxValue;
    private static float _level;

    public static void Tick()
    {
        var settings = Plugin.Settings;
        float volume = settings.FearHeartbeatVolume.Value;
        float target = FearDriver.Active && volume > 0f ? FearDriver.Meter.Dread : 0f;
        _level = Mathf.MoveTowards(_level, target, FadePerSecond * Time.unscaledDeltaTime);
        // Resetting here lets the next rise start on a beat instead of waiting out an old
        // interval.
        if (_level <= 0f)
        {
            _sinceBeat = float.MaxValue;
            return;
        }
        if (_source == null)
            Create();

        // Rate and loudness both follow the meter: quiet and slow uneasy, urgent near the end.
        float t = Mathf.InverseLerp(0.35f, 1f, _level);
        float bpm = Mathf.Lerp(settings.FearHeartbeatMinBpm.Value, settings.FearHeartbeatMaxBpm.Value, t);

        _sinceBeat += Time.deltaTime;
        // 60 / bpm is the beat interval, e.g. 120 bpm gives 0.5 s, exactly one clip. The Max
        // guards against a zero setting.
        if (_sinceBeat < 60f / Mathf.Max(bpm, 1f))
            return;
        _sinceBeat = 0f;

        // The mixer group is set on a later beat if SFX_Player did not exist yet.
        if (_source.outputAudioMixerGroup == null && SFX_Player.instance != null)
            _source.outputAudioMixerGroup = SFX_Player.instance.defaultMixerGroup;
        _source.PlayOneShot(_clip, volume * _level);
    }

    public static void Restore()
    {
        DestroyObjects();
        _level = 0f;
        _sinceBeat = float.MaxValue;
    }

    private static void DestroyObjects()
    {
        Owned.DestroyAll();
        _holder = null;
        _source = null;
        _clip = null;
    }

    private static void Create()
    {
        // Any leftover holder or clip is destroyed before building new ones.
        DestroyObjects();
        _clip = Owned.Track(CreateClip());
        _holder = Owned.Holder(HolderName, true);
        _source = _holder.AddComponent<AudioSource>();
        _source.playOnAwake = false;
        _source.loop = false;
        _source.spatialBlend = 0f;
        _source.bypassReverbZones = true;
    }

    /// <summary>Two low sine thumps - a falling pitch inside each - with a fast decay.</summary>
    private static AudioClip CreateClip()
    {
        // 0.5 s at 44100 Hz is 22050 mono samples.
        var samples = new float[(int)(ClipSeconds * SampleRate)];
        AddThump(samples, 0f, 1f);
        // The second thump starts at sample 7056. Both run to the end of the clip and add
        // together.
        AddThump(samples, SecondThumpAt, SecondThumpGain);

        // Normalise so the gain sliders have a fixed meaning, then leave a touch of headroom.
        float peak = 0f;
        foreach (float s in samples)
            peak = Mathf.Max(peak, Mathf.Abs(s));
        // Peak scaled to 0.9. A silent clip is left unscaled rather than divided by zero.
        float scale = peak > 0f ? 0.9f / peak : 1f;
        for (int i = 0; i < samples.Length; i++)
            samples[i] *= scale;

        var clip = AudioClip.Create(HolderName, samples.Length, 1, SampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    private static void AddThump(float[] samples, float startSeconds, float gain)
    {
        int start = (int)(startSeconds * SampleRate);
        float phase = 0f;
        for (int i = start; i < samples.Length; i++)
        {
            float t = (i - start) / (float)SampleRate;
            // A sub-bass thump that drops as it decays: felt more than heard.
            float frequency = 40f + 30f * Mathf.Exp(-t / 0.03f);
            phase += 2f * Mathf.PI * frequency / SampleRate;

            // A short attack so it does not click; a hard decay keeps it a thump, not a tone.
            float envelope = (1f - Mathf.Exp(-t / 0.004f)) * Mathf.Exp(-t / 0.07f);
            samples[i] += gain * envelope * (Mathf.Sin(phase) + 0.35f * Mathf.Sin(2f * phase));
        }
    }
}
