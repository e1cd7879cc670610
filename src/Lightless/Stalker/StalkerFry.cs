/*
 * Plays the stalker's burn, fall, fade and puff effects on every client. Send applies an effect
 * locally and then raises a reliable event to the other players; their OnEvent listener checks the
 * payload shape and the sender before running the same Apply. Apply builds one persistent holder
 * object through Ensure, carrying three particle systems and three spatial audio sources, and then
 * switches stream rates and sounds. Tick keeps a burn or fall on the stalker's body, grows a fry
 * over the configured seconds, and stops everything once the body is gone or the hunt ends.
 * Restore unsubscribes, destroys every owned object and resets every static.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;

namespace Lightless.Stalker
{
	/// <summary>
	/// Host owned burn, fall, puff and fade effects on the stalker. The host applies an effect locally and
	/// sends it to everyone else, who see the smoke, embers and flames and hear the hiss, the scream and
	/// the puff at the same spot. Only effects from the master client are accepted.
	/// </summary>
	internal static class StalkerFry
	{
		/// <summary>
		/// Event code shared with this class on other clients; the Tag string in the payload also
		/// has to match, so unrelated events on this code are ignored.
		/// </summary>
		private const byte EventCode = 178;
		private const string Tag = "Lightless.StalkerFry";
		private const string HolderName = "Lightless.StalkerFry";

		/// <summary>
		/// Excludes the sender, which has already applied the effect locally in Send.
		/// </summary>
		private static readonly RaiseEventOptions ToOthers = new() { Receivers = ReceiverGroup.Others };

		/// <summary>
		/// Guards against subscribing OnEvent twice, which would apply every remote effect twice.
		/// </summary>
		private static bool _listening;

		public static void Listen()
		{
			if (_listening)
			{
				return;
			}

			PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
			_listening = true;
		}

		/// <summary>
		/// Tears down everything Listen and Ensure set up, so a later Ensure rebuilds from scratch.
		/// </summary>
		public static void Restore()
		{
			if (_listening)
			{
				PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
				_listening = false;
			}

			if (_holder != null)
			{
				Object.Destroy(_holder);
			}

			// Clips, materials and the texture are assets rather than objects under the holder, so
			// destroying the holder does not remove them and each is destroyed here.
			foreach (var owned in new Object[] { _hiss, _scream, _puff, _smokeMaterial, _emberMaterial, _texture })
			{
				if (owned != null)
				{
					Object.Destroy(owned);
				}
			}

			// Clearing _holder lets the next Tick or Apply rebuild it, and clearing _noShader
			// makes the shader lookup run again.
			_holder = null;
			_smoke = null;
			_embers = null;
			_flames = null;
			_burnStart = -1f;
			_hissSource = null;
			_screamSource = null;
			_puffSource = null;
			_hiss = null;
			_scream = null;
			_puff = null;
			_smokeMaterial = null;
			_emberMaterial = null;
			_texture = null;
			_noShader = false;
			_burning = false;
			_falling = false;
		}

		/// <summary>
		/// Applies first, so the effect shows even offline or outside a room, where nothing is
		/// sent. The payload is the tag, the effect as an int, then x, y and z, the exact five
		/// elements OnEvent expects.
		/// </summary>
		public static void Send(Effect effect, Vector3 at)
		{
			Apply(effect, at);

			if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom)
			{
				return;
			}

			PhotonNetwork.RaiseEvent(EventCode, new object[] { Tag, (int)effect, at.x, at.y, at.z }, ToOthers, SendOptions.SendReliable);
		}

		/// <summary>
		/// Builds the holder as soon as the stalker body exists, so the first effect need not
		/// create it. Then, only while burning or falling, it keeps the effects on the body's
		/// centre.
		/// </summary>
		public static void Tick()
		{
			Character body = StalkerBrain.Body;

			if (_holder == null && body != null)
			{
				Ensure();
			}

			if (!_burning && !_falling)
			{
				return;
			}

			// A despawned body or a finished hunt ends any burn or fall, so the effects do not
			// linger at the last position.
			if (body == null || !StalkerBrain.IsHunting)
			{
				Stop();
				return;
			}

			Vector3 at = body.Center;

			if (_holder != null)
			{
				MoveTo(at);
			}

			// Only Fry sets _burnStart, so a Singe stays at its fixed share. Progress runs from 0
			// to 1 over StalkerFryMaxSeconds, with a 0.1 floor against dividing by zero. With 4
			// seconds, 2 seconds in gives progress 0.5, a streaming share of 2, a flame size
			// multiplier of 1.15 and a hiss volume of 0.7 × 1.0 = 0.7.
			if (_burning && _burnStart >= 0f)
			{
				float total = Mathf.Max(0.1f, Plugin.Settings.StalkerFryMaxSeconds.Value);
				float progress = Mathf.Clamp01((Time.time - _burnStart) / total);
				SetStreaming(1f + 2f * progress);

				if (_flames != null)
				{
					ParticleSystem.MainModule main = _flames.main;
					main.startSizeMultiplier = 0.7f + 0.9f * progress;
				}

				_hissSource.volume = 0.7f * (0.7f + 0.6f * progress);
			}
		}

		/// <summary>
		/// Drops anything that is not exactly the five-element payload Send builds, then anything
		/// not sent by the current master client.
		/// </summary>
		private static void OnEvent(EventData data)
		{
			if (data.Code != EventCode || data.CustomData is not object[] payload || payload.Length != 5 || payload[0] is not string tag || tag != Tag || payload[1] is not int effect || payload[2] is not float x || payload[3] is not float y || payload[4] is not float z)
			{
				return;
			}

			Photon.Realtime.Player player = PhotonNetwork.CurrentRoom?.GetPlayer(data.Sender);

			if (player == null || !player.IsMasterClient)
			{
				return;
			}

			// An int outside the enum reaches Apply's default branch, which only stops the
			// effects.
			Apply((Effect)effect, new Vector3(x, y, z));
		}

		/// <summary>
		/// Ensure runs first so the sources and systems exist before any case touches them.
		/// </summary>
		private static void Apply(Effect effect, Vector3 at)
		{
			Ensure();

			switch (effect)
			{
				// Fry starts the growing burn that Tick animates. Singe streams at 0.3 of the base
				// rates: smoke 28 × 0.3 = 8.4 and embers 4.2 per second, with no flames because
				// the share is below 1.
				case Effect.Fry:
				case Effect.Singe:
					float share = effect == Effect.Fry ? 1f : SingeShare;
					StalkerEyes.CancelFade();
					_burnStart = effect == Effect.Fry ? Time.time : -1f;
					_burning = true;
					_falling = false;
					MoveTo(at);
					SetStreaming(share);
					_hissSource.volume = 0.7f * share;

					// The hiss loops, so a Singe followed by a Fry keeps playing rather than
					// jumping back to its start.
					if (!_hissSource.isPlaying)
					{
						_hissSource.Play();
					}

					break;

				// A fall streams smoke and embers at full rate and flames at 30 per second.
				// Because _burning is cleared, Tick follows the body without growing anything. The
				// hiss is cut and the scream plays once.
				case Effect.Fall:
					_burnStart = -1f;
					_burning = false;
					_falling = true;
					MoveTo(at);
					SetStreaming(1f);
					_hissSource.Stop();
					_screamSource.PlayOneShot(_scream, 1f);
					break;

				// Fade leaves _burning and _falling unchanged and adds one burst of 14 smoke
				// particles at the spot.
				case Effect.Fade:
					StalkerEyes.FadeOut(FadeSeconds);

					if (_smoke != null)
					{
						_smoke.Emit(new ParticleSystem.EmitParams { position = at, applyShapeToPosition = true }, FadeSmoke);
					}

					break;

				// Puff ends any stream and throws one burst of 60 smoke, 30 embers and 30 flames.
				// The puff source is placed here because MoveTo does not move it.
				case Effect.Puff:
					Stop();
					Burst(at);
					_puffSource.transform.position = at;
					_puffSource.PlayOneShot(_puff, PuffVolume);
					break;

				default:
					Stop();
					break;
			}
		}

		/// <summary>
		/// Resets all burn and fall state and zeroes the rates. The systems keep running, so
		/// particles already emitted live out their lifetime. The null check covers a call before
		/// Ensure has built the sources.
		/// </summary>
		private static void Stop()
		{
			_burnStart = -1f;
			_burning = false;
			_falling = false;
			SetStreaming(0f);

			if (_hissSource != null)
			{
				_hissSource.Stop();
			}
		}

		// One copy of each, built the first time it is needed. A stale holder left behind by an earlier
		// load is destroyed before a new one is built.
		private static GameObject _holder;
		private static ParticleSystem _smoke;
		private static ParticleSystem _embers;
		private static ParticleSystem _flames;
		private static AudioSource _hissSource;
		private static AudioSource _screamSource;
		private static AudioSource _puffSource;
		private static AudioClip _hiss;
		private static AudioClip _scream;
		private static AudioClip _puff;
		private static Material _smokeMaterial;
		private static Material _emberMaterial;
		private static Texture2D _texture;
		/// <summary>
		/// Set once both shader lookups fail, so later material requests return null at once
		/// without searching or logging again.
		/// </summary>
		private static bool _noShader;

		/// <summary>Seconds the stalker's eyes take to fade out.</summary>
		public const float FadeSeconds = 1f;
		private const float HissVolume = 0.7f;
		private const float SingeShare = 0.3f;
		private const float ScreamVolume = 1f;
		private const float PuffVolume = 0.9f;

		/// <summary>
		/// Particles per second at a share of 1; SetStreaming scales these.
		/// </summary>
		private const float SmokeRate = 28f;
		private const float EmberRate = 14f;
		/// <summary>
		/// Fixed particle counts for the one-shot bursts in Burst and in the Fade case.
		/// </summary>
		private const int PuffSmoke = 60;
		private const int PuffEmbers = 30;
		private const int FadeSmoke = 14;
		private const int PuffFlames = 30;
		private const float FlameRate = 30f;

		private const float BurnGrowth = 3f;

		/// <summary>
		/// Embers are moved under the smoke check because MakeParticles always builds smoke and
		/// embers together.
		/// </summary>
		private static void MoveTo(Vector3 at)
		{
			if (_smoke != null)
			{
				_smoke.transform.position = at;
				_embers.transform.position = at;
			}

			if (_flames != null)
			{
				_flames.transform.position = at;
			}

			_hissSource.transform.position = at;
			_screamSource.transform.position = at;
		}

		/// <summary>
		/// Apply never leaves both flags set; Tick does nothing while both are false.
		/// </summary>
		private static bool _burning;
		private static bool _falling;

		/// <summary>
		/// Scales the base rates by share. Flames stream only at a share of 1 or more, so a Singe
		/// at 0.3 shows smoke and embers only, while a Fry climbs from 30 to 90 flames per second
		/// as Tick raises the share from 1 to 3.
		/// </summary>
		private static void SetStreaming(float share)
		{
			if (_smoke == null)
			{
				return;
			}

			ParticleSystem.EmissionModule smoke = _smoke.emission;
			smoke.rateOverTime = SmokeRate * share;

			ParticleSystem.EmissionModule embers = _embers.emission;
			embers.rateOverTime = EmberRate * share;

			if (_flames != null)
			{
				ParticleSystem.EmissionModule flames = _flames.emission;
				flames.rateOverTime = share >= 1f ? FlameRate * share : 0f;
			}
		}

		/// <summary>
		/// Returns early when the systems have not been built yet.
		/// </summary>
		private static void Burst(Vector3 at)
		{
			if (_smoke == null)
			{
				return;
			}

			ParticleSystem.EmitParams worst = new ParticleSystem.EmitParams { position = at, applyShapeToPosition = true };
			ParticleSystem.EmitParams best = new ParticleSystem.EmitParams { position = at, applyShapeToPosition = true };

			_smoke.Emit(worst, PuffSmoke);
			_embers.Emit(best, PuffEmbers);

			if (_flames != null)
			{
				_flames.Emit(new ParticleSystem.EmitParams { position = at, applyShapeToPosition = true }, PuffFlames);
			}
		}

		/// <summary>
		/// If the holder exists, it only routes the three sources to the game's default mixer
		/// group, in case that group was missing when they were made. Otherwise it builds
		/// everything fresh.
		/// </summary>
		private static void Ensure()
		{
			if (_holder != null)
			{
				AudioMixerGroup mixer = SFX_Player.instance != null ? SFX_Player.instance.defaultMixerGroup : null;

				if (mixer != null && _hissSource.outputAudioMixerGroup == null)
				{
					_hissSource.outputAudioMixerGroup = mixer;
					_screamSource.outputAudioMixerGroup = mixer;
					_puffSource.outputAudioMixerGroup = mixer;
				}

				return;
			}

			GameObject stale = GameObject.Find(HolderName);

			if (stale != null)
			{
				Object.Destroy(stale);
			}

			_holder = new GameObject(HolderName);
			// DontDestroyOnLoad keeps the holder across scene loads, which is why Restore and the
			// name lookup above are needed to remove it.
			Object.DontDestroyOnLoad(_holder);

			// Clips are kept by Restore until it destroys them, so they are synthesised only when
			// missing.
			if (_hiss == null)
			{
				_hiss = MakeClip("Hiss", StalkerSynth.Hiss(811));
			}

			if (_scream == null)
			{
				_scream = MakeClip("Scream", StalkerSynth.Scream(812));
			}

			if (_puff == null)
			{
				_puff = MakeClip("Puff", StalkerSynth.Puff(813));
			}

			// Min and max distances for logarithmic rolloff; the scream carries farthest, up to
			// 120 units.
			_hissSource = AddSource("Hiss", 3f, 40f);
			_hissSource.clip = _hiss;
			_hissSource.loop = true;
			_hissSource.volume = HissVolume;

			_screamSource = AddSource("Scream", 8f, 120f);
			_puffSource = AddSource("Puff", 4f, 50f);

			MakeParticles();
		}

		/// <summary>
		/// Wraps synthesised samples as a mono, 44.1 kHz clip that is not streamed. Its length is
		/// samples.Length / 44100 seconds, so 22050 samples make half a second.
		/// </summary>
		private static AudioClip MakeClip(string name, float[] samples)
		{
			AudioClip clip = AudioClip.Create(Tag + "." + name, samples.Length, 1, 44100, false);
			clip.SetData(samples, 0);
			return clip;
		}

		/// <summary>
		/// Each source gets its own child of the holder, so MoveTo can place them independently.
		/// The sources are fully 3D, with no Doppler shift.
		/// </summary>
		private static AudioSource AddSource(string name, float minDistance, float maxDistance)
		{
			GameObject holder = new GameObject(name);
			holder.transform.SetParent(_holder.transform, false);

			AudioSource source = holder.AddComponent<AudioSource>();
			source.playOnAwake = false;
			source.loop = false;
			source.spatialBlend = 1f;
			source.dopplerLevel = 0f;
			source.rolloffMode = AudioRolloffMode.Logarithmic;
			source.minDistance = minDistance;
			source.maxDistance = maxDistance;

			if (SFX_Player.instance != null)
			{
				source.outputAudioMixerGroup = SFX_Player.instance.defaultMixerGroup;
			}

			return source;
		}

		/// Smoke is wisps and curls, not a thick cloud. The noise module warps each puff so a bank of
		/// them never reads as a single ball.
		private static void MakeParticles()
		{
			if (_smokeMaterial == null)
			{
				_smokeMaterial = ParticleMaterial("Smoke", false, new Color(1f, 1f, 1f, 1f));
			}

			if (_emberMaterial == null)
			{
				_emberMaterial = ParticleMaterial("Embers", true, new Color(1f, 1f, 1f, 1f));
			}

			// Without a usable shader the three systems are still built, but with renderers
			// disabled and not playing, so rate changes and bursts elsewhere still have a target.
			if (_smokeMaterial == null || _emberMaterial == null)
			{
				_smoke = MakeSystem("Smoke", null);
				_embers = MakeSystem("Embers", null);
				_flames = MakeSystem("Flames", null);
				return;
			}

			_smoke = MakeSystem("Smoke", _smokeMaterial);
			ParticleSystem.MainModule smain = _smoke.main;
			smain.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.8f);
			smain.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.2f);
			smain.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
			smain.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
			smain.startColor = new ParticleSystem.MinMaxGradient(new Color(0.12f, 0.11f, 0.10f, 0.7f), new Color(0.2f, 0.19f, 0.18f, 0.55f));
			// Negative gravity makes the smoke drift slowly upward; 400 particles caps the stream
			// plus the bursts.
			smain.gravityModifier = new ParticleSystem.MinMaxCurve(-0.04f);
			smain.maxParticles = 400;

			ParticleSystem.ShapeModule sshape = _smoke.shape;
			sshape.shapeType = ParticleSystemShapeType.Cone;
			sshape.angle = 20f;
			sshape.radius = 0.45f;

			ParticleSystem.ColorOverLifetimeModule scol = _smoke.colorOverLifetime;
			scol.enabled = true;
			// Alpha ramps in over the first 15 percent of each particle's life and back to zero by
			// its end; the white keys leave startColor as it is.
			scol.color = Fade(new Color(1f, 1f, 1f), 0.15f);

			ParticleSystem.SizeOverLifetimeModule ssize = _smoke.sizeOverLifetime;
			ssize.enabled = true;
			// Each smoke particle grows from 0.6 to 2.2 times its start size over its life.
			ssize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));

			ParticleSystem.NoiseModule snoise = _smoke.noise;
			snoise.enabled = true;
			snoise.strength = 0.4f;
			snoise.frequency = 0.6f;

			_embers = MakeSystem("Embers", _emberMaterial);
			ParticleSystem.MainModule emain = _embers.main;
			emain.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.2f);
			emain.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2.5f);
			emain.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
			emain.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.55f, 0.15f, 1f), new Color(1f, SingeShare, 0.05f, 1f));
			emain.gravityModifier = new ParticleSystem.MinMaxCurve(-0.1f);
			emain.maxParticles = 200;

			ParticleSystem.ShapeModule eshape = _embers.shape;
			eshape.shapeType = ParticleSystemShapeType.Cone;
			eshape.angle = 35f;
			eshape.radius = 0.4f;

			ParticleSystem.ColorOverLifetimeModule ecol = _embers.colorOverLifetime;
			ecol.enabled = true;
			ecol.color = Fade(new Color(1f, 1f, 1f), 0.05f);

			ParticleSystem.NoiseModule enoise = _embers.noise;
			enoise.enabled = true;
			enoise.strength = 0.8f;
			enoise.frequency = 1.5f;

			// Flames reuse the ember material, so they are also blended additively.
			_flames = MakeSystem("Flames", _emberMaterial);
			ParticleSystem.MainModule fmain = _flames.main;
			fmain.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
			fmain.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
			fmain.startSize = new ParticleSystem.MinMaxCurve(0.22f, 0.5f);
			fmain.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
			fmain.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.8f, SingeShare, 0.9f), new Color(1f, 0.38f, 0.06f, 0.85f));
			fmain.gravityModifier = new ParticleSystem.MinMaxCurve(-0.2f);
			fmain.maxParticles = 400;

			ParticleSystem.ShapeModule fshape = _flames.shape;
			fshape.shapeType = ParticleSystemShapeType.Box;
			// The box is long along local z, which the holder's rotation turns upright, giving a
			// column of flame.
			fshape.scale = new Vector3(0.55f, 0.55f, 1.5f);

			ParticleSystem.ColorOverLifetimeModule fcol = _flames.colorOverLifetime;
			fcol.enabled = true;
			fcol.color = Fade(new Color(1f, 0.85f, 0.5f), 0.1f);

			ParticleSystem.SizeOverLifetimeModule fsize = _flames.sizeOverLifetime;
			fsize.enabled = true;
			// Flames shrink to 15 percent of their start size as they rise.
			fsize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.15f));

			ParticleSystem.NoiseModule fnoise = _flames.noise;
			fnoise.enabled = true;
			fnoise.strength = 0.5f;
			fnoise.frequency = 2.2f;
		}

		/// <summary>
		/// Every system starts at a zero rate; SetStreaming raises it and Burst emits on top. The
		/// -90° x rotation points local z, the direction the shapes emit along, straight up.
		/// </summary>
		private static ParticleSystem MakeSystem(string name, Material material)
		{
			GameObject holder = new GameObject(name);
			holder.transform.SetParent(_holder.transform, false);
			holder.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);

			ParticleSystem system = holder.AddComponent<ParticleSystem>();
			system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

			ParticleSystem.MainModule main = system.main;
			main.loop = true;
			main.playOnAwake = false;
			// World simulation space leaves emitted particles behind as MoveTo drags the emitter
			// along with the body.
			main.simulationSpace = ParticleSystemSimulationSpace.World;

			ParticleSystem.EmissionModule emission = system.emission;
			emission.rateOverTime = 0f;

			ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();

			// Only a system with a material plays; without one its renderer is disabled, so
			// nothing is drawn.
			if (material != null)
			{
				renderer.sharedMaterial = material;
				renderer.renderMode = ParticleSystemRenderMode.Billboard;
				renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				renderer.receiveShadows = false;
				system.Play();
			}
			else
			{
				renderer.enabled = false;
			}

			return system;
		}

		/// <summary>
		/// Builds an alpha envelope: 0 at birth, full at fadeIn as a fraction of lifetime, and back
		/// to 0 at death, with the colour constant throughout.
		/// </summary>
		private static ParticleSystem.MinMaxGradient Fade(Color colour, float fadeIn)
		{
			Gradient gradient = new Gradient();
			gradient.SetKeys(
			[
				new GradientColorKey(colour, 0f),
				new GradientColorKey(colour, 1f),
			],
			[
				new GradientAlphaKey(0f, 0f),
				new GradientAlphaKey(1f, fadeIn),
				new GradientAlphaKey(0f, 1f),
			]);

			return new ParticleSystem.MinMaxGradient(gradient);
		}

		/// <summary>
		/// Tries the URP particle unlit shader, then plain URP unlit. If neither is found and
		/// supported, it records that in _noShader and returns null for this call and later ones.
		/// </summary>
		private static Material ParticleMaterial(string name, bool additive, Color tint)
		{
			if (_noShader)
			{
				return null;
			}

			Shader shader = Shader.Find(ParticleShaderName);

			if (shader == null || !shader.isSupported)
			{
				shader = Shader.Find(UnlitShaderName);
			}

			if (shader == null || !shader.isSupported)
			{
				_noShader = true;
				Plugin.Log.LogWarning("Stalker: no " + ParticleShaderName + " or " + UnlitShaderName + " shader in this game build, no smoke when it burns.");
				return null;
			}

			Material material = new Material(shader) { name = Tag + "." + name };

			material.SetTexture(BaseMapProperty, SoftTexture());
			material.SetColor(BaseColorProperty, tint);

			// These properties and keywords set the URP shader up as transparent: alpha blended,
			// or additive with One as the destination factor when additive is true, with no depth
			// writes and no culling.
			material.SetFloat("_Surface", 1f);
			material.SetFloat("_Blend", additive ? 2f : 0f);
			material.SetFloat("_AlphaClip", 0f);
			material.SetFloat("_Cull", 0f);
			material.SetFloat("_ZWrite", 0f);
			material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
			material.SetFloat("_DstBlend", additive ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
			material.SetFloat("_SrcBlendAlpha", (float)UnityEngine.Rendering.BlendMode.One);
			material.SetFloat("_DstBlendAlpha", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);

			material.DisableKeyword("_ALPHATEST_ON");
			material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
			material.DisableKeyword("_ALPHAMODULATE_ON");
			material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");

			material.SetOverrideTag("RenderType", "Transparent");
			material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
			return material;
		}

		/// One soft white puff, drawn once. Smoothstep falloff from the centre and no colour of its own,
		/// so the material can still tint it dark.
		private static Texture2D SoftTexture()
		{
			if (_texture != null)
			{
				return _texture;
			}

			_texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, true, true) { name = Tag + ".Puff" };
			_texture.wrapMode = TextureWrapMode.Clamp;
			_texture.filterMode = FilterMode.Bilinear;

			Color32[] pixels = new Color32[TextureSize * TextureSize];
			float centre = TextureSize / 2f;

			for (int y = 0; y < TextureSize; y++)
			{
				for (int x = 0; x < TextureSize; x++)
				{
					// dx and dy map pixel centres into -1 to 1, so the distance is 0 at the middle
					// and 1 at the edge of the inscribed circle, and the corners clamp to 1.
					// Falloff is 1 minus smoothstep: at distance 0.5 it is 1 − 0.25 × 2 = 0.5,
					// giving alpha 128.
					float dx = (x + 0.5f - centre) / centre;
					float dy = (y + 0.5f - centre) / centre;
					float distance = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
					float falloff = 1f - distance * distance * (3f - 2f * distance);

					byte alpha = (byte)Mathf.RoundToInt(255f * falloff);
					pixels[y * TextureSize + x] = new Color32(255, 255, 255, alpha);
				}
			}

			_texture.SetPixels32(pixels);
			// Builds the mipmaps and then drops the CPU copy, so the pixels cannot be read back
			// afterwards.
			_texture.Apply(true, true);
			return _texture;
		}

		private const string ParticleShaderName = "Universal Render Pipeline/Particles/Unlit";
		private const string UnlitShaderName = "Universal Render Pipeline/Unlit";
		private const int TextureSize = 64;

		private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
		private static readonly int BaseMapProperty = Shader.PropertyToID("_BaseMap");

		/// <summary>
		/// -1 means no fry timing; Tick grows a burn only when this is 0 or more.
		/// </summary>
		private static float _burnStart = -1f;
	}
}
