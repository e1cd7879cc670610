using Common.Lifecycle;
using UnityEngine;

namespace Lightless.Stalker;

/// <summary>
/// Climbing gets a sound, because from the floor below it can look like standing.
/// The strikes are the mod's own: one plays from a hand when it takes hold of a
/// surface or lets go of one.
///
/// Two sources, one per hand, that take turns.
/// </summary>
internal static class StalkerClaws
{
    static readonly ModObjects Owned = new();
    static GameObject _holder;
    static AudioSource[] _hands;
    static AudioClip[] _light;
    static AudioClip[] _heavy;
    static bool _wasClimbing;
    static int _hand;
    /// <summary>
    /// Counts probe strikes too, and is shown by Status.
    /// </summary>
    static int _strikes;

    const string HolderName = "Lightless.StalkerClaws";
    /// <summary>
    /// Each seed gives one light and one heavy clip.
    /// </summary>
    static readonly int[] Seeds = { 801, 802, 803, 804 };

    // A strike farther than this from the camera is not played.
    const float HearDistance = 35f;
    /// <summary>
    /// Attenuation starts at 4 m. The source's max distance matches the play cutoff.
    /// </summary>
    const float RolloffMin = 4f;

    public static void Tick()
    {
        var volume = Plugin.Settings.StalkerStepVolume.Value;
        var body = StalkerBrain.Body;
        if (volume <= 0f || body == null)
        {
            // The last state is forgotten. If volume or body returns mid-climb, the ongoing climb
            // counts as a new hold and strikes once.
            _wasClimbing = false;
            return;
        }
        Ensure();

        // Not out counts as not climbing. Parking or warping mid-climb flips the state, but the
        // edge is recorded without a strike.
        var climbing = StalkerBrain.IsOut && body.data.isClimbing;
        if (climbing != _wasClimbing)
        {
            // Strike on the edges: taking a surface and letting go of one.
            if (StalkerBrain.IsOut)
            {
                // Taking hold plays a heavy strike and letting go a light one.
                Strike(body, volume, climbing);
            }
            _wasClimbing = climbing;
        }
    }

    public static void Restore()
    {
        Owned.DestroyAll();
        _holder = null;
        _hands = null;
        _light = _heavy = null;
        _hand = 0;
        _strikes = 0;
        _wasClimbing = false;
    }

    internal static string Status()
    {
        var body = StalkerBrain.Body;
        if (body == null)
        {
            return "no stalker body";
        }
        var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
        var away = cam != null ? Vector3.Distance(cam.transform.position, body.Center) : -1f;
        // How many vanilla ClimbSFX sit on the body.
        var stillThere = body.GetComponentsInChildren<ClimbSFX>(true).Length;
        return $"stalker out {StalkerBrain.IsOut}, climbing {body.data.isClimbing}, distance {away:0.0} m, "
            + $"strikes played {_strikes}, vanilla ClimbSFX on body {stillThere}";
    }

    /// <summary>A plain strike, for saying whether it reaches from a distance.</summary>
    internal static string Probe(bool heavy)
    {
        var volume = Plugin.Settings.StalkerStepVolume.Value;
        if (volume <= 0f)
        {
            return "Stalker StepVolume is 0.";
        }
        var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
        if (cam == null)
        {
            return "no camera";
        }
        Ensure();
        var camera = cam.transform;
        // The forward vector is flattened so the point is 5 m behind the camera at its height.
        var forward = new Vector3(camera.forward.x, 0f, camera.forward.z).normalized;
        Play(camera.position - forward * 5f, volume, heavy);
        return $"{(heavy ? "heavy" : "light")} claw strike 5 m behind the camera at volume {volume:0.00}";
    }

    static void Strike(Character body, float volume, bool heavy)
    {
        // The hand flips before each strike, so strikes alternate left and right, each on its own
        // source.
        _hand ^= 1;
        var part = body.GetBodypart(_hand == 0 ? BodypartType.Hand_L : BodypartType.Hand_R);
        // If the body has no such hand part, the strike comes from the body centre.
        var at = part != null ? part.transform.position : body.Center;

        // A claw too far from the camera is not played at all.
        var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
        // Distance is measured from the camera, and no camera means no strike.
        if (cam == null || Vector3.Distance(cam.transform.position, at) > HearDistance)
        {
            return;
        }
        Play(at, volume, heavy);
    }

    static void Play(Vector3 at, float volume, bool heavy)
    {
        var source = _hands[_hand];
        source.transform.position = at;
        // Pitch applies to everything the source is playing. It is changed only when idle so a
        // strike still ringing is not re-pitched.
        if (!source.isPlaying)
        {
            // A fresh pitch while the source is idle, so strikes do not sound alike.
            source.pitch = Random.Range(0.92f, 1.06f);
        }
        var clips = heavy ? _heavy : _light;
        // Volume varies from 85 % to 100 % and is clamped to 0..1. A setting of 1.5 at 90 % gives
        // 1.35, which plays at 1.
        source.PlayOneShot(clips[Random.Range(0, clips.Length)], Mathf.Clamp01(volume * Random.Range(0.85f, 1f)));
        _strikes++;
    }

    static void Ensure()
    {
        if (_holder == null)
        {
            _holder = Owned.Holder(HolderName, persistent: false);
            _hands = new[] { AddHand("Left"), AddHand("Right") };
        }
        // Both weights are rebuilt together so neither array is left null.
        if (_light == null || _heavy == null)
        {
            _light = Clips("Light", false);
            _heavy = Clips("Heavy", true);
        }
        var mixer = SFX_Player.instance != null ? SFX_Player.instance.defaultMixerGroup : null;
        if (mixer != null)
        {
            foreach (var source in _hands)
            {
                source.outputAudioMixerGroup ??= mixer;
            }
        }
    }

    static AudioClip[] Clips(string kind, bool heavy)
    {
        var clips = new AudioClip[Seeds.Length];
        for (var i = 0; i < Seeds.Length; i++)
        {
            var samples = StalkerSynth.Claw(Seeds[i], heavy);
            clips[i] = Owned.Track(AudioClip.Create($"{HolderName}.{kind}{i}", samples.Length, 1, StalkerSynth.SampleRate, false));
            clips[i].SetData(samples, 0);
        }
        return clips;
    }

    static AudioSource AddHand(string name)
    {
        var holder = new GameObject(name);
        holder.transform.SetParent(_holder.transform, false);
        var source = holder.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        // A fully 3D point source without doppler, heard from the hand itself.
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.spread = 0f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = RolloffMin;
        source.maxDistance = HearDistance;
        return source;
    }
}

/// <summary>Console hooks for the claw strikes.</summary>
public static class StalkerClawsProbe
{
    public static string Play(bool heavy) => StalkerClaws.Probe(heavy);

    public static string Status() => StalkerClaws.Status();
}
