using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Lifecycle;
using Lightless.Geometry;
using Lightless.Lighting;
using Lightless.Stalker;
using UnityEngine;

namespace Lightless.Dread;

/// <summary>
/// One-shot dread cues in the dark: steps just out of the viewer's line of sight, pebbles
/// from above, a breath at the ear, a breathy moan. Placed from <see cref="DarkSpots"/>'s
/// view camera. The clips are synthesised once from each <see cref="ClipSets">set</see>'s seeds.
/// </summary>
internal static class DreadSounds
{
	private const string HolderName = "Lightless.DreadSounds";

	// Three is ample: a probe, an ambient cue and the stalker's steps together.
	private const int VoiceCount = 3;
	private const float FadePerSecond = 0.5f;
	private const float RetrySeconds = 2f;
	private const int SpotAttempts = 10;
	private const float StrideMetres = 0.75f;
	private const float StalkerStrideMetres = 0.95f;

	private static readonly int[] BreathSeeds = [301, 302];
	private static readonly int[] WhisperSeeds = [311, 312];

	// Only `variant`'s modulo in TryPlay distinguishes two sets sharing a kind, so removing
	// either set would make breath and whisper play the same clip.
	private static readonly ClipSet[] ClipSets =
	[
		// More than one: the ear picks repetition out of the noise long before it loses the shape.
		new(DreadSoundKind.Footsteps, "Footstep", DreadSynth.Footstep, [101, 102, 103, 104, 105, 106]),
		new(DreadSoundKind.Pebbles, "Pebbles", DreadSynth.Pebbles, [201, 202, 203, 204]),
		new(DreadSoundKind.Breath, "Breath", DreadSynth.Breath, BreathSeeds),
		new(DreadSoundKind.Breath, "Whisper", DreadSynth.Whisper, WhisperSeeds),
		new(DreadSoundKind.Moan, "Moan", DreadSynth.Moan, [401, 402, 403]),
		// The chase's steps: heavier than ordinary footsteps.
		new(DreadSoundKind.StalkerSteps, "StalkerStep", StalkerSynth.Step, [701, 702, 703, 704, 705, 706]),
	];

	private static readonly ModObjects Owned = new();
	private static readonly List<Voice> Voices = [];
	private static readonly Dictionary<DreadSoundKind, AudioClip[]> Clips = new();

	// Synthesised off the main thread so making the clips does not stall a frame.
	// Dropped on restore.
	private static Task<float[][][]>? _synthesis;
	private static bool _synthesisFailed;

	private static GameObject? _holder;

	private static float _level;
	private static bool _waiting;
	private static float _untilNext;
	private static DreadSoundKind? _previous;
	private static int _lastSide;
	private static int _sideRun;

	/// <summary>
	/// The dark ambience, as one-shot cues. Called every frame.
	/// </summary>
	public static void Tick()
	{
		Settings settings = Plugin.Settings;
		// Nothing is made until darkness first asks for sound. Once synthesis has started or clips
		// exist, Tick keeps running even when disabled, so playing voices still fade and stop.
		if (Clips.Count == 0 && _synthesis is null && (!settings.DreadSoundsEnabled.Value || DreadGate.SoundStrength <= 0f))
		{
			return;
		}

		EnsureCreated();

		float target = DreadGate.SoundStrength;
		// Fades at 0.5 per second, so from 1 to 0 takes 2 s. Unscaled time keeps the fade going
		// while the game's time scale is 0. The countdowns below use scaled time and stall then.
		_level = Mathf.MoveTowards(_level, target, FadePerSecond * Time.unscaledDeltaTime);
		UpdateVoices(settings.DreadSoundVolume.Value);

		if (target <= 0f)
		{
			// The next time it gets dark, a fresh first gap is drawn instead of resuming the old
			// countdown.
			_waiting = false;
			return;
		}

		float mean = DreadSchedule.MeanGap(settings.DreadSoundInterval.Value, target);
		if (!_waiting)
		{
			_waiting = true;
			// The first gap is drawn on its own frame, so no cue plays on the frame the dark
			// begins.
			_untilNext = DreadSchedule.FirstGap(mean, UnityEngine.Random.value);
			return;
		}

		_untilNext -= Time.deltaTime;
		if (_untilNext > 0f)
		{
			return;
		}

		DreadSoundKind kind = DreadSchedule.ChooseKind(_previous, target, DreadGate.StalkerStepsStrength, UnityEngine.Random.value);
		// A variant of -1 picks a random clip. On failure only 2 s is waited and _previous is left
		// alone.
		if (TryPlay(kind, -1, false, out _))
		{
			_previous = kind;
			_untilNext = DreadSchedule.NextGap(mean, UnityEngine.Random.value);
		}
		else
		{
			_untilNext = RetrySeconds;
		}
	}

	/// <summary>A new world starts quiet.</summary>
	public static void Restore()
	{
		Owned.DestroyAll();
		Clips.Clear();
		Voices.Clear();
		// A synthesis still running is not awaited; its result is simply never read.
		_synthesis = null;
		_synthesisFailed = false;
		_holder = null;
		_level = 0f;
		_waiting = false;
		_untilNext = 0f;
		_previous = null;
		_lastSide = 0;
		_sideRun = 0;
	}

	/// <summary>
	/// Forces one cue of the named kind and returns its placement, for checking the
	/// distances and pitch spans by ear. For whisper, <paramref name="variant"/> is moved past
	/// the breath clips, since both share one clip array.
	/// </summary>
	public static string Probe(string name, int variant)
	{
		DreadSoundKind kind;
		switch (name.Trim().ToLowerInvariant())
		{
			case "footsteps" or "steps":
				kind = DreadSoundKind.Footsteps;
				break;
			case "pebbles":
				kind = DreadSoundKind.Pebbles;
				break;
			case "breath":
				kind = DreadSoundKind.Breath;
				variant = variant >= 0 ? variant % BreathSeeds.Length : UnityEngine.Random.Range(0, BreathSeeds.Length);
				break;
			case "whisper":
				kind = DreadSoundKind.Breath;
				int whisper = WhisperSeeds.Length;
				// The offset lands in the whisper half of the shared Breath array. With two of
				// each, variant 3 gives 2 + 3 % 2 = index 3, the second whisper.
				variant = BreathSeeds.Length + (variant >= 0 ? variant % whisper : UnityEngine.Random.Range(0, whisper));
				break;
			case "moan":
				kind = DreadSoundKind.Moan;
				break;
			case "stalker" or "stalkersteps":
				kind = DreadSoundKind.StalkerSteps;
				break;
			default:
				return $"Unknown kind '{name}': use footsteps, pebbles, breath, whisper, moan or stalkersteps.";
		}

		// A probe ignores the dark level but not this setting, so a zero volume is reported
		// instead of playing silently.
		if (Plugin.Settings.DreadSoundVolume.Value <= 0f)
		{
			return "Dread SoundVolume is 0.";
		}

		// This may only start the synthesis. The first probe then reports that the sounds are
		// still being made.
		EnsureCreated();
		return TryPlay(kind, variant, true, out string description) ? description : $"{kind}: {description}";
	}

	public static string Status()
	{
		string level = $"level {_level:0.00}, strength {DreadGate.SoundStrength:0.00}, ";
		string next = _waiting ? $"next in {_untilNext:0.0} s" : "not scheduled";

		string clips = Clips.Count > 0 ? "ready" : _synthesisFailed ? "failed" : _synthesis is not null ? "being made" : "not made";
		return level + next + $", last {_previous?.ToString() ?? "none"}, side {SideName(_lastSide)} x{_sideRun}, clips " + clips;
	}

	/// <summary>
	/// If variant &lt; 0, a random clip of the kind; otherwise that index, which is how breath
	/// and whisper are told apart (<see cref="BreathSeeds"/> come first, then <see cref="WhisperSeeds"/>).
	/// </summary>
	private static bool TryPlay(DreadSoundKind kind, int variant, bool probe, out string description)
	{
		if (Clips.Count == 0)
		{
			description = "sounds are still being made, try again in a moment";
			return false;
		}

		Camera? camera = DarkSpots.ViewCamera;
		if (camera == null)
		{
			description = "no camera";
			return false;
		}

		Voice? voice = FreeVoice();
		if (voice is null)
		{
			description = "all voices busy";
			return false;
		}

		Transform eye = camera.transform;
		Vector3 ear = eye.position;
		// Spots are sought around the character; without one, the camera stands in. Breath uses
		// the camera and distances are reported from it.
		Vector3 view = Character.localCharacter != null ? Character.localCharacter.Center : ear;
		KindTuning tuning = TuningFor(kind);

		int side = DreadSchedule.ChooseSide(_lastSide, _sideRun, UnityEngine.Random.value);

		Vector3 point;
		if (kind == DreadSoundKind.Breath)
		{
			// At the ear, dark and out of sight.
			if (!TryFindNearEar(ear, eye.forward, tuning, side, out point))
			{
				description = "no dark spot near the ear";
				return false;
			}
		}
		else
		{
			SpotQuery query = new(view.ToNumerics(), eye.forward.ToNumerics(),
				tuning.MinDistance, tuning.MaxDistance, tuning.MinBearing, tuning.MaxBearing, tuning.MaxRise,
				SpotAttempts, side, SpotSampler.DefaultProbeHeight, SpotSampler.DefaultProbeDepth);
			if (!DarkSpots.TryFind(query, null, out point))
			{
				description = "no dark spot found";
				return false;
			}

			point += Vector3.up * tuning.Lift;
		}

		AudioSource source = voice.Source;
		if (source.outputAudioMixerGroup == null && SFX_Player.instance != null)
		{
			// Unrouted players read quieter.
			source.outputAudioMixerGroup = SFX_Player.instance.defaultMixerGroup;
		}

		source.minDistance = tuning.RolloffMin;
		source.maxDistance = tuning.RolloffMax;
		source.transform.position = point;

		voice.Probe = probe;
		voice.Gain = tuning.Gain;
		ApplyVolume(voice, Plugin.Settings.DreadSoundVolume.Value);

		string name = kind.ToString();
		if (kind == DreadSoundKind.Footsteps)
		{
			// Mostly across the player's view, a little toward them.
			Vector3 toward = Flat(view - point);
			Vector3 abeam = Vector3.Cross(Vector3.up, toward) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
			voice.Kind = kind;
			// Abeam and toward are perpendicular unit vectors, so the walk heads about 22° toward
			// the player from straight across (atan 0.35/0.85). Normalising keeps each stride at
			// 0.75 m.
			voice.Stride = (abeam * 0.85f + toward * 0.35f).normalized * StrideMetres;
			voice.StepAt = point;
			// The upper bound is exclusive: 3 to 6 steps.
			voice.StepsLeft = UnityEngine.Random.Range(3, 7);
			voice.StepSeconds = UnityEngine.Random.Range(0.55f, 0.7f);
			name = $"Footsteps x{voice.StepsLeft}";
			Step(voice);
		}
		else if (kind == DreadSoundKind.StalkerSteps)
		{
			// Same walk as footsteps, but for the chase: longer strides, slower steps, and a
			// slightly wandering path toward the player.
			Vector3 toward = Flat(view - point);
			// Up to ±0.15 of a unit sideways vector, about ±8.5° off straight at the player.
			Vector3 wander = Vector3.Cross(Vector3.up, toward) * UnityEngine.Random.Range(-0.15f, 0.15f);
			voice.Kind = kind;
			voice.Stride = (toward + wander).normalized * StalkerStrideMetres;
			voice.StepAt = point;
			// 4 to 7 steps, so at most 6 strides, or 5.7 m of approach.
			voice.StepsLeft = UnityEngine.Random.Range(4, 8);
			voice.StepSeconds = UnityEngine.Random.Range(0.8f, 1f);
			name = $"StalkerSteps x{voice.StepsLeft}";
			Step(voice);
		}
		else
		{
			AudioClip[] set = Clips[kind];
			int index = variant >= 0 ? variant % set.Length : UnityEngine.Random.Range(0, set.Length);
			voice.StepsLeft = 0;
			source.pitch = UnityEngine.Random.Range(tuning.MinPitch, tuning.MaxPitch);
			source.clip = set[index];
			source.Play();
			if (kind == DreadSoundKind.Breath)
			{
				name = index < BreathSeeds.Length ? "Breath" : "Whisper";
			}
		}

		// Updated only after a cue is placed, so failed attempts do not count toward a run on one
		// side.
		_sideRun = DreadSchedule.SideRun(_lastSide, _sideRun, side);
		_lastSide = side;

		float metres = Vector3.Distance(ear, point);
		// Positive bearings turn clockwise seen from above, to the right of the view.
		float bearing = Vector3.SignedAngle(Flat(eye.forward), Flat(point - ear), Vector3.up);
		description = $"{name} at {metres:0.0} m, bearing {bearing:0}° ({SideName(side)})";
		Plugin.Log.LogInfo($"Dread: {description}{(probe ? " (probe)" : "")}");
		return true;
	}

	/// <summary>
	/// A breath is heard at the ear, over either shoulder: a few random tries around the head,
	/// with the side picking the shoulder, keeping the first dark one.
	/// </summary>
	private static bool TryFindNearEar(Vector3 ear, Vector3 forward, KindTuning tuning, int side, out Vector3 point)
	{
		Vector3 flat = Flat(forward);
		for (int attempt = 0; attempt < SpotAttempts; attempt++)
		{
			// A side of 0 puts every try straight ahead. A bearing of 100° to 170° lands behind
			// the shoulder.
			float yaw = UnityEngine.Random.Range(tuning.MinBearing, tuning.MaxBearing) * side;
			Vector3 toward = Quaternion.AngleAxis(yaw, Vector3.up) * flat;
			Vector3 candidate = ear + toward * UnityEngine.Random.Range(tuning.MinDistance, tuning.MaxDistance)
				+ Vector3.up * UnityEngine.Random.Range(-0.2f, 0.1f);
			// Only the light level is checked; the first try at 0.05 or darker is taken.
			if (LitQuery.AreaLightLevel(candidate, null) <= 0.05f)
			{
				point = candidate;
				return true;
			}
		}

		point = default;
		return false;
	}

	private static void UpdateVoices(float volume)
	{
		foreach (Voice voice in Voices)
		{
			// Probes are exempt and always play to their end.
			if (!voice.Probe && _level <= 0f && voice.Busy)
			{
				// Only once it has actually faded out: cutting a playing cue off on the last
				// frame of the fade would make a click, not a quiet ending.
				voice.StepsLeft = 0;
				voice.Source.Stop();
			}

			if (voice.StepsLeft > 0)
			{
				voice.UntilStep -= Time.deltaTime;
				if (voice.UntilStep <= 0f)
				{
					Step(voice);
				}
			}

			ApplyVolume(voice, volume);
		}
	}

	private static void Step(Voice voice)
	{
		// Steps land on the ground below the walk where there is some.
		Vector3 point = voice.StepAt;
		// Casts from 2 m above the planned step, 5 m down, against terrain only. Ground between 2
		// m above and 3 m below is found; otherwise the step sounds at its planned height.
		if (Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 5f, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.Ignore))
		{
			point = hit.point + Vector3.up * TuningFor(voice.Kind).Lift;
		}

		// The next step continues from the snapped point, so the walk follows the slope. The
		// stride itself is level.
		voice.StepAt = point + voice.Stride;
		AudioClip[] set = Clips[voice.Kind];
		// The last footstep lands a little softer.
		bool landing = voice.Kind == DreadSoundKind.Footsteps && voice.StepsLeft == 1;

		AudioSource source = voice.Source;
		source.transform.position = point;
		// PlayOneShot uses the source's current pitch. Changing it while an earlier step still
		// rings would retune that step too, so one pitch holds while steps overlap.
		if (!source.isPlaying)
		{
			source.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
		}

		source.PlayOneShot(set[UnityEngine.Random.Range(0, set.Length)], landing ? 0.65f : UnityEngine.Random.Range(0.8f, 1f));
		voice.StepsLeft--;
		voice.UntilStep = voice.StepSeconds * UnityEngine.Random.Range(0.92f, 1.08f);
	}

	/// <summary>
	/// <see cref="DreadSchedule.Loudness"/> has to be applied here as well as on the schedule:
	/// a cue already playing when the dark deepens would otherwise keep its quiet level for
	/// its whole length.
	/// </summary>
	private static void ApplyVolume(Voice voice, float volume)
	{
		// A probe is the one thing the player asked to hear while standing in light: quietening
		// it by the dark level would make it inaudible exactly where the command is usually run.
		float gain = voice.Probe ? 1f : DreadSchedule.Loudness(_level);
		// For example, a volume of 0.8 with pebbles' gain of 0.6 at full loudness gives 0.48.
		// Anything above 1 clamps to 1.
		voice.Source.volume = Mathf.Clamp01(volume * voice.Gain * gain);
	}

	/// <summary>
	/// With three voices, a fourth cue at once fails as all voices busy.
	/// </summary>
	private static Voice? FreeVoice()
	{
		foreach (Voice voice in Voices)
		{
			if (!voice.Busy)
			{
				return voice;
			}
		}

		return null;
	}

	private static void EnsureCreated()
	{
		// After a failure nothing is retried until Restore clears the flag.
		if (Clips.Count == 0 && !_synthesisFailed)
		{
			if (_synthesis is null)
			{
				// Runs on the thread pool, so the Synth functions must not touch the Unity API.
				// The result keeps ClipSets order and seed order, and MakeClips indexes it by
				// setIndex.
				_synthesis = Task.Run(() =>
					ClipSets.Select(set => set.Seeds.Select(set.Synth).ToArray()).ToArray());
			}
			else if (_synthesis.IsCompleted)
			{
				if (_synthesis.Status == TaskStatus.RanToCompletion)
				{
					// AudioClip.Create and SetData need the main thread, which is why the clips
					// are made here rather than inside the task.
					MakeClips(_synthesis.Result);
				}
				else
				{
					_synthesisFailed = true;
					Plugin.Log.LogError($"Dread: could not make the sounds: {_synthesis.Exception?.GetBaseException()}");
				}

				_synthesis = null;
			}
		}

		// Unity's null check also catches a destroyed holder. The voices are then rebuilt,
		// independent of the clips.
		if (_holder != null)
		{
			return;
		}

		Voices.Clear();
		_holder = Owned.Holder(HolderName, true);
		for (int i = 0; i < VoiceCount; i++)
		{
			GameObject holder = new($"Voice{i}");
			holder.transform.SetParent(_holder.transform, false);

			AudioSource source = holder.AddComponent<AudioSource>();
			source.playOnAwake = false;
			source.loop = false;
			source.spatialBlend = 1f;
			// Doppler would sweep the pitch of anything moving fast the moment it matters.
			source.dopplerLevel = 0f;
			source.spread = 0f;
			source.rolloffMode = AudioRolloffMode.Logarithmic;

			Voices.Add(new Voice(source));
		}
	}

	private static void MakeClips(float[][][] samples)
	{
		for (int setIndex = 0; setIndex < ClipSets.Length; setIndex++)
		{
			ClipSet set = ClipSets[setIndex];
			AudioClip[] clips = new AudioClip[samples[setIndex].Length];
			for (int i = 0; i < clips.Length; i++)
			{
				float[] data = samples[setIndex][i];
				// Mono at 44100 Hz, so 44100 samples make one second. Tracked so Restore destroys
				// them.
				clips[i] = Owned.Track(AudioClip.Create($"{HolderName}.{set.Name}{i}", data.Length, 1, DreadSynth.SampleRate, false));
				clips[i].SetData(data, 0);
			}

			// Breath and Whisper share one Clips entry (Clips is keyed by kind, and
			// BreathSeeds/WhisperSeeds are disjoint index ranges TryPlay splits on). Must
			// append rather than assign, or whichever set MakeClips processes last wins.
			if (!Clips.TryGetValue(set.Kind, out AudioClip[]? existing))
			{
				Clips[set.Kind] = clips;
			}
			else
			{
				// Order is set by ClipSets, so the Breath entry becomes [breath 0, breath 1,
				// whisper 0, whisper 1]. Probe and TryPlay rely on breath coming first.
				Clips[set.Kind] = [.. existing, .. clips];
			}
		}
	}

	private static string SideName(int side) => side < 0 ? "left" : side > 0 ? "right" : "none";

	private static Vector3 Flat(Vector3 vector)
	{
		Vector3 flat = new(vector.x, 0f, vector.z);
		// A near-vertical vector, shorter than 0.01 once flattened, falls back to world forward.
		return flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward;
	}

	/// <summary>
	/// The default arm serves Moan: far away, up to 60 m, with long rolloff.
	/// </summary>
	private static KindTuning TuningFor(DreadSoundKind kind) => kind switch
	{
		// Out of sight of the player's view line, near enough to be heard.
		DreadSoundKind.Footsteps => new KindTuning(
			MinDistance: 4f, MaxDistance: 20f, MinBearing: 60f, MaxBearing: 180f, MaxRise: 4f, Lift: 0.05f,
			Gain: 0.9f, RolloffMin: 3.5f, RolloffMax: 30f,
			MinPitch: 1f, MaxPitch: 1f),
		DreadSoundKind.StalkerSteps => new KindTuning(
			MinDistance: 12f, MaxDistance: 20f, MinBearing: 70f, MaxBearing: 180f, MaxRise: 4f, Lift: 0.05f,
			Gain: 1.0f, RolloffMin: 5f, RolloffMax: 40f,
			MinPitch: 1f, MaxPitch: 1f),
		// Pebbles rain down: from above, too.
		DreadSoundKind.Pebbles => new KindTuning(
			MinDistance: 6f, MaxDistance: 15f, MinBearing: 70f, MaxBearing: 180f, MaxRise: 8f, Lift: 1.0f,
			Gain: 0.6f, RolloffMin: 5f, RolloffMax: 40f,
			MinPitch: 0.9f, MaxPitch: 1.1f),
		// Close to the ear, behind the shoulder.
		DreadSoundKind.Breath => new KindTuning(
			MinDistance: 1.5f, MaxDistance: 2.5f, MinBearing: 100f, MaxBearing: 170f, MaxRise: 0f, Lift: 0f,
			Gain: 0.45f, RolloffMin: 1.5f, RolloffMax: 8f,
			MinPitch: 0.95f, MaxPitch: 1.05f),
		_ => new KindTuning(
			MinDistance: 30f, MaxDistance: 60f, MinBearing: 90f, MaxBearing: 180f, MaxRise: 25f, Lift: 1.5f,
			Gain: 0.6f, RolloffMin: 30f, RolloffMax: 200f,
			MinPitch: 0.92f, MaxPitch: 1.04f),
	};

	/// <summary>Everything tuned together per kind, so the call sites cannot drift apart.</summary>
	private readonly record struct KindTuning(
		float MinDistance, float MaxDistance, float MinBearing, float MaxBearing, float MaxRise, float Lift,
		float Gain, float RolloffMin, float RolloffMax, float MinPitch, float MaxPitch);

	/// <summary>
	/// One kind's clips: <paramref name="Seeds"/> render one each (a different clip per seed),
	/// so that the ear tells repetition by the sound rather than only by the pitch.
	/// </summary>
	private sealed record ClipSet(DreadSoundKind Kind, string Name, Func<int, float[]> Synth, int[] Seeds);

	private sealed class Voice(AudioSource source)
	{
		public AudioSource Source { get; } = source;
		public bool Probe { get; set; }
		public DreadSoundKind Kind { get; set; }
		public float Gain { get; set; }
		public int StepsLeft { get; set; }
		public float StepSeconds { get; set; }
		public float UntilStep { get; set; }
		public Vector3 StepAt { get; set; }
		public Vector3 Stride { get; set; }

		/// <summary>
		/// Also busy between steps, while the source is silent but steps remain.
		/// </summary>
		public bool Busy => StepsLeft > 0 || Source.isPlaying;
	}
}
