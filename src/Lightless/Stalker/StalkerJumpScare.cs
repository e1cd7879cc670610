using Common.Lifecycle;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Lightless.Stalker;

// The reveal. Its whole point is that it is not helpful, so none of this is
// readability work: a sting, the camera jolt, a shock vignette and a brief
// desaturation.
internal static class StalkerJumpScare
{
    private const string HolderName = "Lightless.StalkerScare";
    private const int PostProcessLayer = 31;
    private const float Priority = 1001f;

    // The pulse after the sting: a quick rise, a short hold and an eased fall.
    private const float PulseRise = 0.05f;
    private const float PulseHold = 0.08f;
    private const float PulseFall = 0.90f;

    private const float PulseVignette = 0.9f;
    private const float PulseDesaturation = 100f;
    private const float PulseExposure = -2.2f;
    private const float PulseAberration = 1f;
    private const float JoltStrength = 9f;
    private const float JoltSeconds = 0.45f;
    private const float StingGain = 1.8f;

    private static readonly ModObjects Owned = new();
    private static GameObject? _holder;
    private static Volume? _volume;
    private static VolumeProfile? _profile;
    private static Vignette? _vignette;
    private static ColorAdjustments? _colour;
    private static AudioSource? _source;
    private static AudioClip? _sting;

    private static float _strength;
    // Real seconds since the pulse began. MaxValue marks it over.
    private static float _pulseAge = float.MaxValue;
    private static bool _grabbed;

    // Called every tick. Fires once when the stalker grabs the local player.
    public static void Tick()
    {
        // The pulse runs on its own, so it is ticked before the stalker's
        // state is checked.
        UpdatePulse();

        var strength = Plugin.Settings.StalkerScareStrength.Value;
        var body = StalkerBrain.Body;
        var me = Character.localCharacter;
        if (body == null || me == null || !StalkerBrain.IsOut || strength <= 0f || me.data.dead)
        {
            // _grabbed clears only while the stalker is not out, so a grab scares once per outing.
            // A dead player or zero strength leaves it set.
            if (!StalkerBrain.IsOut) _grabbed = false;
            return;
        }

        // Only the first frame of the grab fires. Holding the grab does not repeat the scare.
        if (!_grabbed && me.data.grabbingPlayer == body)
        {
            _grabbed = true;
            Fire(strength, "grabbed");
        }
    }

    // The full scare, for a stalker that was noticed or lunged.
    public static void Play()
    {
        var strength = Plugin.Settings.StalkerScareStrength.Value;
        // A strength of 0 or below turns the scare off entirely.
        if (strength > 0f) Fire(strength, "noticed it or lunged at");
    }

    // The sting alone, for a noticed stalker: no jolt and no picture.
    public static void PlayStingOnly()
    {
        var strength = Plugin.Settings.StalkerScareStrength.Value;
        if (strength <= 0f) return;
        // PlaySting uses _source and _sting, which only Ensure creates.
        Ensure();
        PlaySting(strength);
        Plugin.Log.LogInfo("Stalker: sting (someone noticed it).");
    }

    // Called from StalkerBrain.Stop. Once released the stalker is one of us and
    // must not take the player's eyes off the level.
    public static void Restore()
    {
        // The references are dropped along with the objects, so the next Ensure rebuilds
        // everything instead of using destroyed ones.
        Owned.DestroyAll();
        _holder = null;
        _volume = null;
        _profile = null;
        _vignette = null;
        _colour = null;
        _source = null;
        _sting = null;
        // Marking the pulse over stops UpdatePulse from touching a volume that no longer exists.
        _pulseAge = float.MaxValue;
        _grabbed = false;
    }

    // A deliberate play, for the console.
    internal static string Test()
    {
        var strength = Plugin.Settings.StalkerScareStrength.Value;
        if (strength <= 0f) return "ScareStrength is 0";
        Fire(strength, "test");
        return "scare played";
    }

    private static void Fire(float strength, string why)
    {
        Ensure();
        _strength = strength;
        // Firing during a pulse restarts it from the rise instead of stacking a second one.
        _pulseAge = 0f;
        PlaySting(strength);

        // The game's own shake, so it stays coherent with the camera's other
        // shakes.
        if (GamefeelHandler.instance != null)
            GamefeelHandler.instance.AddPerlinShake(JoltStrength * strength, JoltSeconds, 15f);
        Plugin.Log.LogInfo($"Stalker: scare ({why}).");
    }

    private static void PlaySting(float strength)
    {
        // Route it where the game's own sound effects already go.
        if (_source.outputAudioMixerGroup == null && SFX_Player.instance != null)
            _source.outputAudioMixerGroup = SFX_Player.instance.defaultMixerGroup;
        // The sting's volume scale is strength times 1.8. At strength 0.5 that is 0.9.
        _source.PlayOneShot(_sting, strength * StingGain);
    }

    // Unscaled time, so pausing does not hold the pulse on screen.
    private static void UpdatePulse()
    {
        // Nothing runs before the first Ensure or between pulses.
        if (_volume == null || _pulseAge == float.MaxValue) return;

        _pulseAge += Time.unscaledDeltaTime;

        float weight;
        // With these constants the pulse rises to full over 0–0.05 s, holds until 0.13 s and falls
        // until 1.03 s. At 0.58 s the fall is halfway and the weight is 0.5.
        if (_pulseAge < PulseRise) weight = _pulseAge / PulseRise;
        else if (_pulseAge < PulseRise + PulseHold) weight = 1f;
        else
        {
            var fall = (_pulseAge - PulseRise - PulseHold) / PulseFall;
            // SmoothStep clamps its input, so past the fall the weight stays at exactly 0.
            weight = 1f - Mathf.SmoothStep(0f, 1f, fall);
        }

        // Done means gone: the volume is switched off, not left at weight 0.
        if (weight <= 0f)
        {
            _pulseAge = float.MaxValue;
            _volume.weight = 0f;
            _volume.enabled = false;
            return;
        }

        // The strength setting scales the whole pulse, not only its peak.
        _volume.weight = weight * _strength;
        _volume.enabled = true;
    }

    private static void Ensure()
    {
        // The objects are built once. Restore clears _holder so that the next call rebuilds them.
        if (_holder != null) return;

        // The player's volumes are never touched: our own tracked profile and
        // volume.
        _profile = Owned.Track(ScriptableObject.CreateInstance<VolumeProfile>());
        _profile.name = HolderName;

        // Added with overrides off, so only the parameters overridden below take effect.
        _vignette = Owned.Track(_profile.Add<Vignette>(false));
        _vignette.color.Override(Color.black);
        _vignette.intensity.Override(PulseVignette);
        _vignette.smoothness.Override(0.75f);

        _colour = Owned.Track(_profile.Add<ColorAdjustments>(false));
        _colour.saturation.Override(-PulseDesaturation);
        _colour.postExposure.Override(PulseExposure);

        var chromatic = Owned.Track(_profile.Add<ChromaticAberration>(false));
        chromatic.intensity.Override(PulseAberration);

        _holder = Owned.Holder(HolderName, true);
        // The volume only reaches cameras whose volume layer mask includes layer 31.
        _holder.layer = PostProcessLayer;
        _volume = _holder.AddComponent<Volume>();
        _volume.isGlobal = true;
        // The priority puts this global volume above any global volume with a lower priority.
        _volume.priority = Priority;
        _volume.sharedProfile = _profile;
        // The volume starts off and stays off until a pulse turns it on.
        _volume.weight = 0f;
        _volume.enabled = false;

        _source = _holder.AddComponent<AudioSource>();
        _source.playOnAwake = false;
        // A 2D source, so the sting is heard at full level wherever the stalker is.
        _source.spatialBlend = 0f;
        _source.bypassReverbZones = true;

        var samples = StalkerSynth.Sting(611);
        // A mono clip at 44100 Hz, one frame per synthesized sample.
        _sting = Owned.Track(AudioClip.Create($"{HolderName}.Sting", samples.Length, 1, StalkerSynth.SampleRate, false));
        _sting.SetData(samples, 0);
    }
}
