using System;
using Common.Lifecycle;
using Common.Net;
using Lightless.Stalker.Mind;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace Lightless.Stalker;

/// <summary>
/// The Fry's smoke, flames and sounds on the Stalker's body, shown on every client.
///
/// Synthesised clips for the burn, a scream and a puff, each on its own audio source. The particles are built here on the Universal Render
/// Pipeline/Particles/Unlit shader, or the Universal Render Pipeline/Unlit one. Each system has its own child transform whose rotation is
/// fixed at -90 degrees on X.
/// </summary>
internal static class StalkerBodyEffects
{
    private static readonly PhotonChannel Channel = new PhotonChannel(
        178,
        ChannelFlow.FromHost,
        OnEvent);

    private static readonly ModObjects Owned = new();

    private static readonly int BaseColorProperty    = Shader.PropertyToID("_BaseColor");
    private static readonly int BaseMapProperty      = Shader.PropertyToID("_BaseMap");

    private const string HolderName                  = "Lightless.StalkerFry";
    private const string ParticleShaderName          = "Universal Render Pipeline/Particles/Unlit";
    private const string UnlitShaderName             = "Universal Render Pipeline/Unlit";

    private const int TextureSize                    = 64;

    private const float HissVolume                   = 0.7f;
    private const float SingeShare                   = 0.3f;
    private const float ScreamVolume                 = 1f;

    private const float PuffVolume                   = 0.9f;
    private const float SmokeRate                    = 28f;
    private const float EmberRate                    = 14f;
    private const int PuffSmoke                      = 60;
    private const int PuffEmbers                     = 30;

    /// <summary>
    /// Flames in a puff, and their rate while a Fry burns.
    /// </summary>
    private const int PuffFlames                     = 30;
    private const float FlameRate                    = 30f;

    /// <summary>
    /// How much thicker the whole show is by the end of a burn than at the start.
    /// </summary>
    private const float BurnGrowth                   = 3f;

    private static GameObject _holder;
    private static ParticleSystem _smoke;
    private static ParticleSystem _embers;
    private static ParticleSystem _flames;

    /// <summary>
    /// When the burn it is showing started, or -1 when none is.
    /// </summary>
    private static float _burnStart = -1f;

    /// <summary>
    /// How long the burn it is showing lasts, and so what the flames are scaled to over it.
    /// </summary>
    private static float _burnSeconds;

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
    /// Whether those shaders were asked for and not there, so the puffs fell back rather than every consumer of them asking again.
    /// </summary>
    private static bool _noShader;

    /// <summary>
    /// A Fry or Singe sets _burning, and a Fall sets _falling at a share of 1. Tick follows the
    /// body while either is set.
    /// </summary>
    private static bool _burning;
    private static bool _falling;

    /// <summary>
    /// Seconds over which the Stalker fades out.
    /// </summary>
    public const float FadeSeconds                  = 1f;

    private const int FadeSmoke                     = 14;

    public static bool Burning => _burning;

    public static void Listen()
    {
        Channel.Start();
    }

    /// <summary>
    /// Restore zeroes every field, including _noShader, so the next Ensure rebuilds everything and
    /// looks the shaders up again.
    /// </summary>
    public static void Restore()
    {
        Channel.Stop();
        Owned.DestroyAll();

        _holder = null;
        _smoke = null;
        _embers = null;
        _flames = null;
        _burnStart = -1f;
        _burnSeconds = 0f;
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
    /// Tells every client, this one included, and shows it there. <paramref name="burnSeconds"/> is how long a Fry lasts; everything else packs
    /// zero for it and reads none.
    /// </summary>
    public static void Send(FxKind effect, Vector3 at, float burnSeconds = 0f)
    {
        // The local callback shows it here, and the channel carries it to the other clients.
        Channel.ToAll(
            StalkerFryCodec.Pack((int)effect, at.x, at.y, at.z, burnSeconds),
            applyLocally: () => Apply(effect, at, burnSeconds)
        );
    }

    /// <summary>
    /// The effects follow her body.
    /// </summary>
    public static void Tick()
    {
        var body = StalkerBrain.Body;

        // The effects are built as soon as a body exists, not only when the first event arrives.
        if (_holder == null && body != null)
        {
            Ensure();
        }

        if (!_burning && !_falling)
        {
            return;
        }

        // The body being gone or not out ends whatever is showing.
        if (body == null || !StalkerBrain.IsOut)
        {
            Stop();

            return;
        }

        var at = body.Center;

        if (_holder != null)
        {
            MoveTo(at);
        }

        // Only a Fry sets a start time, so a Singe holds at its 0.3 share and a Fall at 1, without
        // growing.
        if (_burning && _burnStart >= 0f)
        {
            // A Fry sent with zero seconds would divide by zero. With the 0.1 floor it reaches
            // full growth within a tenth of a second.
            var duration = Mathf.Max(0.1f, _burnSeconds);
            var progress = Mathf.Clamp01((Time.time - _burnStart) / duration);

            // The share climbs from 1 to 3 over the Fry. Smoke goes from 28 to 84 a second, embers
            // from 14 to 42, and flames from 30 to 90.
            SetStreaming(1f + (BurnGrowth - 1f) * progress);

            if (_flames != null)
            {
                var main = _flames.main;

                // Goes from 0.7 at the start of a Fry to 1.6 at its end.
                main.startSizeMultiplier = 0.7f + 0.9f * progress;
            }

            // Goes from 0.7, where the Fry started it, to 0.7 * 1.3 = 0.91 at its end.
            _hissSource.volume = HissVolume * (1f + 0.3f * progress);
        }
    }

    private static void OnEvent(object[] payload, int sender)
    {
        // A payload that does not unpack is dropped. An effect value outside the known kinds falls
        // to the default case in Apply and stops the effects.
        if (StalkerFryCodec.TryUnpack(payload, out var effect, out var x, out var y, out var z, out var burnSeconds))
        {
            Apply((FxKind)effect, new Vector3(x, y, z), burnSeconds);
        }
    }

    private static void Apply(FxKind effect, Vector3 at, float burnSeconds)
    {
        Ensure();

        switch (effect)
        {
            case FxKind.Fry:
            case FxKind.Singe:
            {
                // A Singe's 0.3 share means 8.4 smoke and 4.2 embers a second.
                var share = effect == FxKind.Fry ? 1f : SingeShare;

                StalkerEyes.CancelFade();

                // A Singe clears the start time, so one arriving mid-Fry stops the growth in Tick.
                _burnStart = effect == FxKind.Fry ? Time.time : -1f;

                // A Singe carries no duration, so the last Fry's duration is kept.
                if (effect == FxKind.Fry)
                {
                    _burnSeconds = burnSeconds;
                }

                _burning = true;
                _falling = false;

                MoveTo(at);
                SetStreaming(share);

                _hissSource.volume = HissVolume * share;

                if (!_hissSource.isPlaying)
                {
                    _hissSource.Play();
                }

                break;
            }

            case FxKind.Fall:
                _burnStart = -1f;

                _burning = false;
                _falling = true;

                MoveTo(at);
                SetStreaming(1f);

                _hissSource.Stop();
                _screamSource.PlayOneShot(_scream, ScreamVolume);

                break;

            case FxKind.Fade:
                /*
                 * Her eyes go out with her.
                 */
                StalkerEyes.FadeOut(FadeSeconds);

                if (_smoke != null)
                {
                    _smoke.Emit(
                        new ParticleSystem.EmitParams
                        {
                            position = at,
                            applyShapeToPosition = true
                        },
                        FadeSmoke
                    );
                }

                break;

            case FxKind.Puff:
                // Streaming and the hiss stop first, and the burst is emitted on its own, apart
                // from the rate.
                Stop();

                Burst(at);

                // MoveTo never moves the puff source, so it is placed here.
                _puffSource.transform.position = at;
                _puffSource.PlayOneShot(_puff, PuffVolume);

                break;

            default:
                Stop();

                break;
        }
    }

    /// <summary>
    /// The Fry ended.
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

    private static void MoveTo(Vector3 at)
    {
        // Embers are always built together with smoke, so this one check covers both.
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

    private static void SetStreaming(float share)
    {
        if (_smoke == null)
        {
            return;
        }

        var smokeEmission = _smoke.emission;

        smokeEmission.rateOverTime = SmokeRate * share;

        var emberEmission = _embers.emission;

        emberEmission.rateOverTime = EmberRate * share;

        if (_flames != null)
        {
            /*
             * A Singe gets no flames.
             */
            var flameEmission = _flames.emission;

            // Only shares of 1 or more have flames. A Singe at 0.3 and a Stop at 0 both give none,
            // while a Fall at 1 keeps 30 a second.
            flameEmission.rateOverTime = share >= 1f ? FlameRate * share : 0f;
        }
    }

    private static void Burst(Vector3 at)
    {
        if (_smoke == null)
        {
            return;
        }

        _smoke.Emit(
            new ParticleSystem.EmitParams
            {
                position = at,
                applyShapeToPosition = true
            },
            PuffSmoke
        );

        _embers.Emit(
            new ParticleSystem.EmitParams
            {
                position = at,
                applyShapeToPosition = true
            },
            PuffEmbers
        );

        _flames?.Emit(
            new ParticleSystem.EmitParams
            {
                position = at,
                applyShapeToPosition = true
            },
            PuffFlames
        );
    }

    private static void Ensure()
    {
        if (_holder != null)
        {
            /*
             * The mixer may not have been there when the sources were built, so they pick it up once it is.
             */
            var group = SFX_Player.instance != null ? SFX_Player.instance.defaultMixerGroup : null;

            // All three sources are built together, so checking the hiss source covers the other
            // two.
            if (group != null && _hissSource.outputAudioMixerGroup == null)
            {
                _hissSource.outputAudioMixerGroup = group;
                _screamSource.outputAudioMixerGroup = group;
                _puffSource.outputAudioMixerGroup = group;
            }

            return;
        }

        _holder = Owned.Holder(HolderName, persistent: true);

        if (_hiss is null)
        {
            _hiss = MakeClip("Hiss", StalkerSynth.Hiss(811));
        }

        if (_scream is null)
        {
            _scream = MakeClip("Scream", StalkerSynth.Scream(812));
        }

        if (_puff is null)
        {
            _puff = MakeClip("Puff", StalkerSynth.Puff(813));
        }

        _hissSource = AddSource("Hiss", 3f, 40f);
        _hissSource.clip = _hiss;
        _hissSource.loop = true;
        _hissSource.volume = HissVolume;

        _screamSource = AddSource("Scream", 8f, 120f);
        _puffSource = AddSource("Puff", 4f, 50f);

        MakeParticles();
    }

    private static AudioClip MakeClip(string name, float[] samples)
    {
        // Mono at 44100 Hz, so a clip lasts samples.Length / 44100 seconds.
        var clip = Owned.Track(AudioClip.Create("Lightless.StalkerFry." + name, samples.Length, 1, StalkerSynth.SampleRate, false));

        clip.SetData(samples, 0);

        return clip;
    }

    private static AudioSource AddSource(string name, float minDistance, float maxDistance)
    {
        var child = new GameObject(name);

        child.transform.SetParent(_holder.transform, false);

        var source = child.AddComponent<AudioSource>();

        source.playOnAwake = false;
        source.loop = false;
        // Fully 3D, and with no doppler shift as the sources follow a moving body.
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

    /// <summary>
    /// A smoke system, an ember system and a flame system. Each sits on its own child transform whose rotation is -90 degrees on X.
    /// </summary>
    private static void MakeParticles()
    {
        if (_smokeMaterial is null)
        {
            _smokeMaterial = ParticleMaterial("Smoke", false, new Color(1f, 1f, 1f, 1f));
        }

        if (_emberMaterial is null)
        {
            /*
             * White, so the particle colours are the only tint.
             */
            _emberMaterial = ParticleMaterial("Embers", true, new Color(1f, 1f, 1f, 1f));
        }

        // Once the first material fails, _noShader makes the second lookup return null straight
        // away.
        if (_smokeMaterial == null || _emberMaterial == null)
        {
            /*
             * Built anyway, with the renderer off, so the emission changes still have something to write to.
             */
            _smoke = MakeSystem("Smoke", null);
            _embers = MakeSystem("Embers", null);
            _flames = MakeSystem("Flames", null);

            return;
        }

        _smoke = MakeSystem("Smoke", _smokeMaterial);

        var smokeMain = _smoke.main;

        smokeMain.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.8f);
        smokeMain.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.2f);
        smokeMain.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
        smokeMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        smokeMain.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.12f, 0.11f, 0.1f, 0.7f),
            new Color(0.2f, 0.19f, 0.18f, 0.55f)
        );
        smokeMain.gravityModifier = -0.04f;
        // At the peak of 84 a second and up to 2.8 seconds of life, about 235 smoke particles are
        // alive. With a 60 particle puff that stays under 400.
        smokeMain.maxParticles = 400;

        var smokeShape = _smoke.shape;

        smokeShape.shapeType = ParticleSystemShapeType.Cone;
        smokeShape.angle = 20f;
        smokeShape.radius = 0.45f;

        var smokeColour = _smoke.colorOverLifetime;

        smokeColour.enabled = true;
        smokeColour.color = Fade(new Color(1f, 1f, 1f), 0.15f);

        var smokeSize = _smoke.sizeOverLifetime;

        smokeSize.enabled = true;
        // Smoke grows from 0.6 to 2.2 times its start size over its life.
        smokeSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));

        var smokeNoise = _smoke.noise;

        smokeNoise.enabled = true;
        smokeNoise.strength = 0.4f;
        smokeNoise.frequency = 0.6f;

        _embers = MakeSystem("Embers", _emberMaterial);

        var emberMain = _embers.main;

        emberMain.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.2f);
        emberMain.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2.5f);
        emberMain.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
        emberMain.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.55f, 0.15f, 1f),
            new Color(1f, 0.3f, 0.05f, 1f)
        );
        emberMain.gravityModifier = -0.1f;
        // At most about 42 a second times 1.2 seconds, plus a 30 ember puff, stays under 200.
        emberMain.maxParticles = 200;

        var emberShape = _embers.shape;

        emberShape.shapeType = ParticleSystemShapeType.Cone;
        emberShape.angle = 35f;
        emberShape.radius = 0.4f;

        var emberColour = _embers.colorOverLifetime;

        emberColour.enabled = true;
        emberColour.color = Fade(new Color(1f, 1f, 1f), 0.05f);

        var emberNoise = _embers.noise;

        emberNoise.enabled = true;
        emberNoise.strength = 0.8f;
        emberNoise.frequency = 1.5f;

        // Flames share the additive ember material.
        _flames = MakeSystem("Flames", _emberMaterial);

        var flameMain = _flames.main;

        flameMain.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
        flameMain.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
        flameMain.startSize = new ParticleSystem.MinMaxCurve(0.22f, 0.5f);
        flameMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        flameMain.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.8f, 0.3f, 0.9f),
            new Color(1f, 0.38f, 0.06f, 0.85f)
        );
        flameMain.gravityModifier = -0.2f;
        flameMain.maxParticles = 400;

        var flameShape = _flames.shape;

        /*
         * A box stretched along Z rather than a radius at a point, and thinner in X and Y.
         */
        flameShape.shapeType = ParticleSystemShapeType.Box;
        flameShape.scale = new Vector3(0.55f, 0.55f, 1.5f);

        var flameColour = _flames.colorOverLifetime;

        flameColour.enabled = true;
        flameColour.color = Fade(new Color(1f, 0.85f, 0.5f), 0.1f);

        var flameSize = _flames.sizeOverLifetime;

        flameSize.enabled = true;
        // Flames shrink to 0.15 of their start size as they die.
        flameSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.15f));

        var flameNoise = _flames.noise;

        flameNoise.enabled = true;
        flameNoise.strength = 0.5f;
        flameNoise.frequency = 2.2f;
    }

    private static ParticleSystem MakeSystem(string name, Material material)
    {
        var child = new GameObject(name);

        child.transform.SetParent(_holder.transform, false);
        // Cone shapes emit along local +Z, and -90 degrees on X turns local +Z to world up. So
        // smoke, embers and flames rise, and the flame box's long Z side stands upright.
        child.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);

        var system = child.AddComponent<ParticleSystem>();

        /*
         * Stopped and cleared before the modules are set, and started again only once it has a material.
         */
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = system.main;

        main.loop = true;
        main.playOnAwake = false;
        // World space means particles already emitted stay where they were when MoveTo shifts the
        // emitter, so a moving body leaves a trail.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var emission = system.emission;

        // Systems emit nothing until SetStreaming gives them a rate. Emit bursts work regardless
        // of the rate.
        emission.rateOverTime = 0f;

        var renderer = child.GetComponent<ParticleSystemRenderer>();

        if (material != null)
        {
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            system.Play();
        }
        else
        {
            /*
             * No material, so it has to stay hidden: Unity draws a plain system with its own built-in material, which is exactly the
             * magenta error rectangle the material was looked for to avoid.
             */
            renderer.enabled = false;
        }

        return system;
    }

    /// <summary>
    /// Fades in over <paramref name="fadeIn"/> of the particle's life and then out to nothing, so there is never a hard edge on a puff whose
    /// lifetime ran out.
    /// </summary>
    private static ParticleSystem.MinMaxGradient Fade(Color colour, float fadeIn)
    {
        var gradient = new Gradient();

        // Alpha goes 0, then 1 at fadeIn, then 0 at the end of life. For smoke, 0.15 of a 1.6 to
        // 2.8 second life is a 0.24 to 0.42 second fade in.
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(colour, 0f),
                new GradientColorKey(colour, 1f),
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, fadeIn),
                new GradientAlphaKey(0f, 1f),
            }
        );

        return new ParticleSystem.MinMaxGradient(gradient);
    }

    private static Material ParticleMaterial(string name, bool additive, Color tint)
    {
        if (_noShader)
        {
            return null;
        }

        /*
         * The particle shader first, the plain unlit one if that is missing or unsupported.
         */
        var shader = Shader.Find(ParticleShaderName);

        if (shader == null || !shader.isSupported)
        {
            shader = Shader.Find(UnlitShaderName);
        }

        if (shader == null || !shader.isSupported)
        {
            _noShader = true;

            Plugin.Log.LogWarning(
                "Stalker: no " + ParticleShaderName + " or " + UnlitShaderName + " shader in this game build, no smoke when it burns."
            );

            return null;
        }

        var material = Owned.Track(new Material(shader)
        {
            name = "Lightless.StalkerFry." + name,
        });

        material.SetTexture(BaseMapProperty, SoftTexture());
        material.SetColor(BaseColorProperty, tint);

        // Setting these floats at runtime does not rerun URP's material setup. The keywords, tag
        // and render queue below have to be set by hand to match. _Blend 2 is additive and 0 is
        // alpha.
        material.SetFloat("_Surface", 1f);
        material.SetFloat("_Blend", additive ? 2f : 0f);
        material.SetFloat("_AlphaClip", 0f);
        material.SetFloat("_Cull", 0f);
        material.SetFloat("_ZWrite", 0f);

        material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        // Additive adds the colour times alpha onto what is behind. Alpha blending mixes by alpha,
        // so smoke darkens while embers and flames glow.
        material.SetFloat("_DstBlend", (float)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
        material.SetFloat("_SrcBlendAlpha", (float)BlendMode.One);
        material.SetFloat("_DstBlendAlpha", (float)BlendMode.OneMinusSrcAlpha);

        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.DisableKeyword("_ALPHAMODULATE_ON");

        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.SetOverrideTag("RenderType", "Transparent");
        material.renderQueue = (int)RenderQueue.Transparent;

        return material;
    }

    /// <summary>
    /// A soft white-alpha billboard: white RGB so tinting is a pure colour multiply, and alpha that is 1 in the middle and 0 at the rim
    /// so particles read as puffs rather than squares. Mipmapped and bilinear filtered.
    /// </summary>
    private static Texture2D SoftTexture()
    {
        if (_texture != null)
        {
            return _texture;
        }

        var texture = Owned.Track(new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, true, true)
        {
            name = "Lightless.StalkerFry.Puff",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        });

        var pixels = new Color32[TextureSize * TextureSize];
        var centre = TextureSize * 0.5f;

        for (var y = 0; y < TextureSize; y++)
        {
            for (var x = 0; x < TextureSize; x++)
            {
                // Offsets are taken from pixel centres, scaled so the rim is at 1. In a 64 pixel
                // texture, pixel 0 is at -0.984.
                var dx = (x + 0.5f - centre) / centre;
                var dy = (y + 0.5f - centre) / centre;
                var distance = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));

                /*
                 * Smoothstep falloff from 1 at the centre to 0 at the rim.
                 */
                var falloff = 1f - distance * distance * (3f - 2f * distance);

                pixels[y * TextureSize + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f * falloff));
            }
        }

        texture.SetPixels32(pixels);
        // This builds the mipmaps and then drops the CPU copy. The pixels can't be written again,
        // which is why the one texture is cached and shared by both materials.
        texture.Apply(true, true);

        _texture = texture;

        return _texture;
    }
}
