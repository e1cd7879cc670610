using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Lightless.Stalker;

/// <summary>
/// A jump scare played **only on you**: a hard screen pulse (vignette, desaturation, exposure dip and
/// chromatic aberration over the color grading), a camera jolt and a sting (<see cref="StalkerSynth"/>),
/// as the thing reaches you.
/// </summary>
/// <remarks>
/// The volume holder is its own object, kept across scene loads. Saved stats and the victim's score are not touched.
/// </remarks>
internal static class StalkerScare
{
    private const string HolderName = "Lightless.StalkerScare";

    // the layer the global post-processing volumes sit on
    private const int PostProcessLayer = 31;
    // above the game's own global volumes
    private const float Priority = 1001f;

    // the pulse curve (seconds)
    private const float PulseRise = 0.05f;
    private const float PulseHold = 0.08f;
    private const float PulseFall = 0.9f;

    // how hard it hits, at 100% strength: black corners, all colour gone, a darker frame, chromatic shred
    private const float PulseVignette = 0.9f;
    private const float PulseDesaturation = 100f;
    private const float PulseExposure = -2.2f;
    private const float PulseAberration = 1f;

    /// <summary>Perlin jolt at full strength.</summary>
    private const float JoltStrength = 9f;
    private const float JoltSeconds = 0.45f;

    /// <summary>The sting's level multiplier over the synth's natural amplitude.</summary>
    private const float StingGain = 1.8f;

    private static GameObject _holder;
    private static Volume _volume;
    private static VolumeProfile _profile;
    private static Vignette _vignette;
    private static ColorAdjustments _colour;
    private static AudioSource _source;
    private static AudioClip _sting;

    /// <summary>The strength latched when the scare fires, so a settings tweak mid-pulse can't pop the screen.</summary>
    private static float _strength;

    /// <summary>True once this episode's scare has played for us — an episode is one yoink.</summary>
    private static bool _grabbed;

    public static void Tick()
    {
        // The pulse advances before the guard below, so a running pulse still fades out after the
        // hunt ends, the player dies or strength drops to 0.
        UpdatePulse();

        float strength = Plugin.Settings.StalkerScareStrength.Value;
        Character thing = StalkerBrain.Body;
        Character me = Character.localCharacter;
        if (thing == null || me == null || !StalkerBrain.IsHunting || strength <= 0f || me.data.dead)
        {
            // an episode ended without a grab — re-arm so the next one arrives the same way
            if (!StalkerBrain.IsHunting)
            {
                // Only the end of the hunt re-arms; death or zero strength mid-hunt keeps the
                // latch, so one episode never fires the grab scare twice.
                _grabbed = false;
            }
            return;
        }

        // Fires once per episode, on the first tick the local player's grabbing player is the
        // stalker's body.
        if (!_grabbed && me.data.grabbingPlayer == thing)
        {
            _grabbed = true;
            Fire(strength, "grabbed");
        }
    }

    /// <summary>Somebody noticed: everyone hears the sting; the one who saw it gets the whole scare.</summary>
    public static void Noticed(bool byMe)
    {
        float strength = Plugin.Settings.StalkerScareStrength.Value;
        if (strength <= 0f)
        {
            return;
        }

        if (byMe)
        {
            Fire(strength, "noticed it");
        }
        else
        {
            // Builds the audio source and sting first, because they stay null until the first
            // Ensure.
            Ensure();
            PlaySting(strength);
            Plugin.Log.LogInfo("Stalker: sting (someone noticed it).");
        }
    }

    /// <summary>Full teardown — the mod is disabling. Vanilla's color grading resumes whenever the volume stops weighing in.</summary>
    public static void Restore()
    {
        if (_holder != null)
        {
            // Destroying the holder also removes the Volume and AudioSource on it.
            Object.Destroy(_holder);
        }

        if (_profile != null)
        {
            // a profile OWNS its component overrides — destroying the volume alone leaks Vignette/ColorAdjustments/ChromaticAberration on every disable/re-enable cycle
            foreach (VolumeComponent component in _profile.components)
            {
                Object.Destroy(component);
            }
            Object.Destroy(_profile);
        }

        if (_sting != null)
        {
            Object.Destroy(_sting);
        }

        _holder = null;
        _volume = null;
        _profile = null;
        _vignette = null;
        _colour = null;
        _source = null;
        _sting = null;
        // float.MaxValue is the "no pulse running" marker that UpdatePulse checks.
        _pulseAge = float.MaxValue;
        _grabbed = false;
    }

    /// <summary>Debug hook: play the whole scare right now at the configured strength.</summary>
    internal static string Test()
    {
        float strength = Plugin.Settings.StalkerScareStrength.Value;
        if (strength <= 0f)
        {
            return "ScareStrength is 0";
        }

        Fire(strength, "test");
        return "scare played";
    }

    private static void Fire(float strength, string why)
    {
        Ensure();
        _strength = strength;
        // A second Fire during a pulse restarts the envelope from zero at the new strength.
        _pulseAge = 0f;
        PlaySting(strength);
        if (GamefeelHandler.instance != null)
        {
            GamefeelHandler.instance.AddPerlinShake(JoltStrength * strength, JoltSeconds, 15f);
        }

        Plugin.Log.LogInfo("Stalker: scare (" + why + ").");
    }

    private static void PlaySting(float strength)
    {
        // The mixer group is taken on first play because the game's SFX player may not exist yet
        // when Ensure runs; once set it is kept.
        if (_source.outputAudioMixerGroup == null && SFX_Player.instance != null)
        {
            _source.outputAudioMixerGroup = SFX_Player.instance.defaultMixerGroup;
        }

        // The volume scale is strength times StingGain, so 1.8 at full strength and 0.9 at half.
        _source.PlayOneShot(_sting, strength * StingGain);
    }

    /// <summary>Envelope 0..strength..0 over about a second, then the volume is switched off entirely.</summary>
    private static void UpdatePulse()
    {
        if (_volume == null || _pulseAge == float.MaxValue)
        {
            return;
        }

        // Unscaled time keeps the pulse length the same whatever the game's time scale is.
        _pulseAge += Time.unscaledDeltaTime;
        float curve;
        if (_pulseAge < PulseRise)
        {
            curve = _pulseAge / PulseRise;
        }
        else if (_pulseAge < PulseRise + PulseHold)
        {
            curve = 1f;
        }
        else
        {
            // The whole pulse lasts 0.05 + 0.08 + 0.9 = 1.03 s. At age 0.58 s, t = 0.45 / 0.9 =
            // 0.5, and SmoothStep gives a curve of 0.5.
            float t = (_pulseAge - PulseRise - PulseHold) / PulseFall;
            curve = 1f - Mathf.SmoothStep(0f, 1f, t);
        }

        // From age 1.03 s on, t is at least 1 and the curve is 0. The volume is then switched off
        // rather than left at zero weight.
        if (curve <= 0f)
        {
            _pulseAge = float.MaxValue;
            _volume.weight = 0f;
            _volume.enabled = false;
            return;
        }

        // At strength 0.5 the weight peaks at 0.5 during the hold.
        _volume.weight = curve * _strength;
        _volume.enabled = true;
    }

    /// <summary>
    /// Builds the holder, its volume profile, audio source and sting on first use, after removing any
    /// leftover holder of the same name.
    /// </summary>
    private static void Ensure()
    {
        if (_holder != null)
        {
            return;
        }

        // Find only sees active objects; this clears a same-named holder this class no longer
        // references, so two scare volumes never stack.
        GameObject stale = GameObject.Find(HolderName);
        if (stale != null)
        {
            Object.Destroy(stale);
        }

        // a local profile: crushed saturation, a darker frame, a chromatic shred, near-black corners;
        // the volume's weight scales it all in and out
        _profile = ScriptableObject.CreateInstance<VolumeProfile>();
        _profile.name = HolderName;

        _vignette = _profile.Add<Vignette>();
        _vignette.color.Override(Color.black);
        _vignette.intensity.Override(PulseVignette);
        _vignette.smoothness.Override(0.75f);

        _colour = _profile.Add<ColorAdjustments>();
        _colour.saturation.Override(-PulseDesaturation);
        _colour.postExposure.Override(PulseExposure);

        ChromaticAberration shred = _profile.Add<ChromaticAberration>();
        shred.intensity.Override(PulseAberration);

        _holder = new GameObject(HolderName)
        {
            layer = PostProcessLayer
        };
        // The holder is kept across scene loads, which is why the lookup above is needed.
        Object.DontDestroyOnLoad(_holder);

        _volume = _holder.AddComponent<Volume>();
        // A global volume applies to every camera wherever it is; Priority puts it above the
        // game's own global volumes.
        _volume.isGlobal = true;
        _volume.priority = Priority;
        _volume.sharedProfile = _profile;
        _volume.weight = 0f;
        // The volume starts off and stays off until UpdatePulse has a pulse to run.
        _volume.enabled = false;

        _source = _holder.AddComponent<AudioSource>();
        _source.playOnAwake = false;
        // A spatial blend of 0 makes the sting 2D, with no falloff by distance.
        _source.spatialBlend = 0f;
        _source.bypassReverbZones = true;

        float[] samples = StalkerSynth.Sting(611);
        // Mono at 44100 Hz, not streamed; the clip holds exactly as many frames as the synth
        // returned.
        _sting = AudioClip.Create("Lightless.StalkerScare.Sting", samples.Length, 1, 44100, false);
        _sting.SetData(samples, 0);
    }

    private static float _pulseAge = float.MaxValue;
}
