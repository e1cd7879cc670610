/*
 * Plays the stalker's footsteps from how its body actually moves. Tick builds the audio objects on
 * demand through Ensure. It measures the body's smoothed horizontal speed between frames and
 * counts down to the next step while the body is on its feet and walking. PlayStep then alternates
 * feet and hands the position to Play, which moves that foot's source there and fires a random
 * clip. Restore destroys what Ensure made and resets the shared state, so the next Tick rebuilds
 * it.
 */
using Common.Lifecycle;
using UnityEngine;
using UnityEngine.Audio;

namespace Lightless.Stalker;

// Footsteps, our own: two positioned sources under one holder, playing
// synthesized clips at the stalker's feet.
//
// The step rhythm is StepCadence's, kept sparse below a walk.
internal static class StalkerSteps
{
    /// <summary>
    /// Registers the holder and the clips that Ensure creates, which Restore releases through
    /// DestroyAll.
    /// </summary>
    private static readonly ModObjects Owned = new();
    private const string HolderName = "Lightless.StalkerSteps";
    /// <summary>
    /// Serves both as the cutoff PlayStep applies from the camera and as each source's maxDistance,
    /// so linear rolloff reaches silence at the same 35 m where steps stop being played.
    /// </summary>
    private const float HearDistance = 35f;
    private const float RolloffMin = 4f;
    /// <summary>
    /// Frame speeds above 20 m/s are read as a jump in position and counted as 0.
    /// </summary>
    private const float WarpSpeed = 20f;
    /// <summary>
    /// Time constant of the speed smoothing: at 60 fps each frame moves about 10% of the way to the
    /// raw speed (1 - exp(-0.0167/0.15) ≈ 0.105).
    /// </summary>
    private const float SpeedSmoothingSeconds = 0.15f;
    private const float FirstStepSeconds = 0.15f;
    /// <summary>
    /// Seconds after leaving the ground during which the body still counts as on its feet, so small
    /// hops do not reset the rhythm.
    /// </summary>
    private const float GroundedGrace = 0.2f;
    /// <summary>
    /// Each seed gives one synthesized step clip, and Play picks among them at random.
    /// </summary>
    private static readonly int[] Seeds = [701, 702, 703, 704, 705, 706];

    private static GameObject? _holder;
    private static AudioSource[]? _feet;
    private static AudioClip[]? _clips;
    /// <summary>
    /// Only meaningful while _tracking is set; the first tracked frame records it without measuring
    /// any speed.
    /// </summary>
    private static Vector3 _lastCenter;
    private static bool _tracking;
    private static float _speed;
    /// <summary>
    /// Seconds left until the next step.
    /// </summary>
    private static float _untilStep = FirstStepSeconds;
    /// <summary>
    /// Index of the foot and source used last: 0 is left, 1 is right.
    /// </summary>
    private static int _foot;
    /// <summary>
    /// Count of steps played, which Status reports.
    /// </summary>
    private static int _steps;

    // Called every tick (StalkerTheatre.Tick).
    public static void Tick()
    {
        var volume = Plugin.Settings.StalkerStepVolume.Value;
        var body = StalkerBrain.Body;
        // When steps are muted or there is no body, nothing is built, and the counters reset so a
        // later start begins fresh.
        if (volume <= 0f || body == null)
        {
            _tracking = false;
            _speed = 0f;
            _untilStep = FirstStepSeconds;
            return;
        }

        Ensure();

        if (!StalkerBrain.IsOut)
        {
            _tracking = false;
            _speed = 0f;
            _untilStep = FirstStepSeconds;
            return;
        }

        // Nothing moves while time stands still.
        var dt = Time.deltaTime;
        // A zero-length frame leaves speed and countdown as they are rather than dividing by zero.
        if (dt <= 0f) return;
        var center = body.Center;

        if (_tracking)
        {
            // Only horizontal movement counts, so climbing or falling adds nothing to the step
            // speed.
            var stride = center - _lastCenter;
            stride.y = 0f;
            var raw = stride.magnitude / dt;
            if (raw > WarpSpeed) raw = 0f; // a teleport or respawn is not a sprint

            _speed = Mathf.Lerp(_speed, raw, 1f - Mathf.Exp(-dt / SpeedSmoothingSeconds));
        }

        _lastCenter = center;
        _tracking = true;

        // Off its feet or below walking speed, the countdown rearms, so the first step after
        // resuming comes FirstStepSeconds later.
        if (!OnFeet(body) || !StepCadence.Walking(_speed))
        {
            _untilStep = FirstStepSeconds;
            return;
        }

        _untilStep -= dt;
        if (_untilStep > 0f) return;

        // Jitter of ±5% varies the rhythm: if StepSeconds gives 0.5 s, the next step comes after
        // 0.475 to 0.525 s.
        _untilStep = StepCadence.StepSeconds(_speed) * Random.Range(0.95f, 1.05f);
        PlayStep(body, volume * StepCadence.StepGain(_speed));
    }

    // Called from StalkerBrain.Stop. Once released the stalker is one of us:
    // nothing of it sits in the world.
    public static void Restore()
    {
        Owned.DestroyAll();
        _holder = null;
        _feet = null;
        _clips = null;
        _tracking = false;
        _speed = 0f;
        _untilStep = FirstStepSeconds;
        _foot = 0;
        _steps = 0;
    }

    // Probe: one step placed 5 m behind the camera, at the set volume and
    // ignoring the 35 m hearing rule.
    internal static string Probe()
    {
        var volume = Plugin.Settings.StalkerStepVolume.Value;
        if (volume <= 0f) return "Stalker StepVolume is 0.";

        var camera = MainCamera.instance != null ? MainCamera.instance.cam : null;
        if (camera == null) return "no camera";

        Ensure();

        var view = camera.transform;
        // Forward is flattened onto the ground plane, so a tilted camera still puts the step 5 m
        // straight behind and 1.5 m below eye level.
        var forward = new Vector3(view.forward.x, 0f, view.forward.z).normalized;
        var at = view.position - forward * 5f + Vector3.down * 1.5f;

        Play(at, volume);
        return $"step 5 m behind the camera at volume {volume:0.00}";
    }

    internal static string Status()
    {
        var body = StalkerBrain.Body;
        if (body == null) return "no stalker body";

        var camera = MainCamera.instance != null ? MainCamera.instance.cam : null;
        // Distance reads -1 when there is no camera.
        var distance = camera != null ? Vector3.Distance(camera.transform.position, body.Center) : -1f;
        // Counts the game's own footstep players on the body, inactive ones included.
        var vanillaFootsteps = body.GetComponentsInChildren<FootStepPlayer>(true).Length;

        return $"stalker out {StalkerBrain.IsOut}, speed {_speed:0.00} m/s, on feet {OnFeet(body)}, " +
            $"grounded {body.data.isGrounded} (since {body.data.sinceGrounded:0.00} s), climbing {body.data.isClimbingAnything}, " +
            $"distance {distance:0.0} m, next step in {_untilStep:0.00} s, steps played {_steps}, " +
            $"vanilla FootStepPlayers on body {vanillaFootsteps}";
    }

    /// <summary>
    /// Dead, passed out or climbing anything means no steps.
    /// </summary>
    private static bool OnFeet(Character body) =>
        !body.data.dead && !body.data.passedOut && !body.data.isClimbingAnything
        && (body.data.isGrounded || body.data.sinceGrounded < GroundedGrace);

    private static void PlayStep(Character body, float volume)
    {
        // The foot alternates even when the step is out of earshot, so the rhythm carries on
        // unheard.
        _foot ^= 1;
        var part = body.GetBodypart(_foot == 0 ? BodypartType.Foot_L : BodypartType.Foot_R);
        // Without that body part, a point one metre below the centre is used.
        var at = part != null ? part.transform.position : body.Center + Vector3.down;

        var camera = MainCamera.instance != null ? MainCamera.instance.cam : null;
        if (camera == null || Vector3.Distance(camera.transform.position, at) > HearDistance) return;

        Play(at, volume);
    }

    private static void Play(Vector3 at, float volume)
    {
        // Each foot has its own source, so one step can start while the other foot's one-shot
        // still rings.
        var foot = _feet![_foot];
        foot.transform.position = at;

        // Pitch only changes on an idle source, because changing it would also bend a one-shot
        // still playing there.
        if (!foot.isPlaying)
            foot.pitch = Random.Range(0.94f, 1.03f);
        // Volume is scaled by a random 0.9 to 1 and clamped into 0 to 1.
        foot.PlayOneShot(_clips![Random.Range(0, _clips.Length)], Mathf.Clamp01(volume * Random.Range(0.9f, 1f)));
        _steps++;
    }

    private static void Ensure()
    {
        // The holder and the clips are built independently, each only when missing.
        if (_holder == null)
        {
            _holder = Owned.Holder(HolderName, true);
            _feet = [AddFoot("Left"), AddFoot("Right")];
        }

        if (_clips == null)
        {
            _clips = new AudioClip[Seeds.Length];
            for (var i = 0; i < Seeds.Length; i++)
            {
                var samples = StalkerSynth.Step(Seeds[i]);
                _clips[i] = Owned.Track(AudioClip.Create($"{HolderName}.Step{i}", samples.Length, 1, StalkerSynth.SampleRate, false));
                _clips[i]!.SetData(samples, 0);
            }
        }

        // Route the feet through the game's own sound effects group once it
        // exists, leaving any group already set.
        var group = SFX_Player.instance != null ? SFX_Player.instance.defaultMixerGroup : null;
        // This runs on every call, since the sound effects player may appear after the sources
        // were made.
        if (group != null)
            foreach (var source in _feet!)
                source.outputAudioMixerGroup ??= group;
    }

    private static AudioSource AddFoot(string name)
    {
        // Children of our own holder, not loose GameObjects: Restore's
        // DestroyAll reaches the holder, not a foot the holder does not own.
        var foot = new GameObject(name);
        foot.transform.SetParent(_holder!.transform, false);
        var source = foot.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        // Fully 3D with no Doppler or spread, so the step sounds at the foot and does not shift
        // pitch as it moves.
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.spread = 0f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = RolloffMin;
        source.maxDistance = HearDistance;
        return source;
    }
}
