using System.Collections.Generic;
using Common.Lifecycle;
using Lightless.Lighting;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lightless.Darkness;

// Streaks falling through the storm's rain, kept separate from the game's own
// rain particles: one particle emitter per rain StormVisual, following its
// position and wind, emitting only while the storm's own rain plays and its
// renderer is on. The streaks never cast or receive shadows and are tinted
// by a pale color scaled with the rain brightness setting.
internal static class RainStreaks
{
    private const string HolderName = "Lightless.RainStreaks";
    private const string MaterialName = "Lightless.RainStreak";
    private const string ShaderName = "Universal Render Pipeline/Particles/Unlit";
    private const float RescanInterval = 1f;

    // Emission at full storm strength, per second.
    private const float MaxRate = 2200f;

    private const float RainSpan = 30f;
    private const float Ceiling = 11f;
    private const float FallSpeed = 17f;
    private const float DropLifetime = 1.4f;

    // Texture: a soft streak, gaussian across its width and tapered at both
    // ends along its length.
    private const int StreakWidth = 8;
    private const int StreakHeight = 64;

    private static readonly Color Pale = new(0.60f, 0.70f, 0.85f, 1f);
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly ModObjects Objects = new();
    private static readonly Dictionary<StormVisual, Streaks> Rains = [];
    private static readonly List<StormVisual> Gone = [];

    private static Material? _material;
    private static bool _shaderMissing;
    private static float _nextScan;

    private static bool Active => Plugin.Settings.DarknessEnabled.Value
        && Plugin.Settings.RainBrightness.Value > 0f
        && GameHandler.IsOnIsland;

    // Destroys a predecessor's emitters at plugin Awake: Restore() only
    // clears what's tracked in this session.
    internal static void SweepPredecessor() => ModObjects.DestroyStale(HolderName);

    // Called from DarknessDirector.LateUpdate after the volume overrides.
    public static void Tick()
    {
        if (!Active)
        {
            // Skipped when nothing exists, so an idle frame doesn't call DestroyAll.
            if (Rains.Count > 0 || _material != null) Restore();
            return;
        }

        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + RescanInterval;
            Scan();
        }

        // Set every frame so a change to the brightness setting shows at once.
        if (_material != null)
        {
            float brightness = Plugin.Settings.RainBrightness.Value;
            _material.SetColor(BaseColor, new Color(Pale.r * brightness, Pale.g * brightness, Pale.b * brightness, 1f));
        }

        foreach (KeyValuePair<StormVisual, Streaks> pair in Rains)
        {
            StormVisual visual = pair.Key;
            Streaks streaks = pair.Value;
            // Storm end / scene teardown destroys the visuals; collect first,
            // destroy below.
            if (visual == null || streaks.System == null) { Gone.Add(visual); continue; }
            Follow(visual, streaks);
        }
        foreach (StormVisual visual in Gone)
            if (Rains.Remove(visual, out Streaks streaks))
            {
                // The emitter may already be gone with the scene.
                if (streaks.System != null)
                    Objects.Destroy(streaks.System.gameObject);
            }
        Gone.Clear();
    }

    // Tears the layer down: every tracked object is destroyed and the state
    // reset.
    public static void Restore()
    {
        Objects.DestroyAll();

        Rains.Clear();
        Gone.Clear();

        _material = null;
        _shaderMissing = false;
        _nextScan = 0f;
    }

    private static void Scan()
    {
        foreach (StormVisual visual in Object.FindObjectsByType<StormVisual>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            // Visuals without parts are skipped because Create and Follow read part[0].
            if (visual.stormType != StormVisual.StormType.Rain || visual.part == null || visual.part.Length == 0 || Rains.ContainsKey(visual))
                continue;
            Material? material = StreakMaterial();
            // Without the shader the whole scan stops, and _shaderMissing stays set until Restore.
            if (material == null) return;
            Rains.Add(visual, Create(material, visual));
        }
    }

    private static Streaks Create(Material material, StormVisual visual)
    {
        GameObject holder = new GameObject(HolderName);
        Objects.Track(holder);

        // World-space emitter, stopped until configured.
        ParticleSystem system = holder.AddComponent<ParticleSystem>();
        // Configured while stopped and cleared; it is played only once every module is set.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = DropLifetime;
        main.startSpeed = FallSpeed;
        main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.026f);
        // 2200/s × 1.4 s = 3080 live drops; 4620 is 1.5 times that.
        main.maxParticles = 4620; // 2200/s x 1.4 s plus headroom: no clipping at max

        ParticleSystem.EmissionModule emission = system.emission;
        // Follow sets the real rate each frame, so nothing is emitted before the first Follow.
        emission.rateOverTime = 0f;

        // One flat box spanning the rain area, emitting along its facing.
        ParticleSystem.ShapeModule shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        // 30 × 30 units across, nearly flat along the emission axis.
        shape.scale = new Vector3(RainSpan, RainSpan, 0.01f);

        // Fade in and out over each drop's lifetime.
        ParticleSystem.ColorOverLifetimeModule colorLifetime = system.colorOverLifetime;
        colorLifetime.enabled = true;
        colorLifetime.color = new ParticleSystem.MinMaxGradient(FadeGradient());

        ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.lengthScale = 1f;
        // In stretch mode a drop's length grows with its speed: 17 × 0.06 adds about 1.02 units.
        renderer.velocityScale = 0.06f;
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        system.Play(true);

        // With no renderer here, Follow treats the storm's renderer as on.
        ParticleSystemRenderer? vanilla = visual.part[0] != null ? visual.part[0].GetComponent<ParticleSystemRenderer>() : null;
        return new Streaks(system, vanilla);
    }

    private static void Follow(StormVisual visual, Streaks streaks)
    {
        // windFactor is clamped to 0..1 before it drives both lean and rate.
        float strength = Mathf.Clamp01(visual.windFactor);
        bool playing = visual.part[0] != null && visual.part[0].isPlaying;
        bool rendererOn = streaks.Vanilla == null || streaks.Vanilla.enabled;

        Vector3 forward = visual.transform.forward;
        (float dirX, float dirY, float dirZ) = RainRules.FallDirection(forward.x, forward.z, strength);
        Transform holder = streaks.System!.transform;
        // The box sits 11 units above the storm visual.
        holder.position = visual.transform.position + Vector3.up * Ceiling;
        // LookRotation turns the box's emission axis along the fall direction.
        holder.rotation = Quaternion.LookRotation(new Vector3(dirX, dirY, dirZ));

        ParticleSystem.EmissionModule emission = streaks.System.emission;
        emission.rateOverTime = RainRules.Rate(strength, playing, rendererOn, MaxRate);
    }

    private static Material? StreakMaterial()
    {
        if (_material != null) return _material;
        // The failed lookup is cached, so the warning is logged once until Restore.
        if (_shaderMissing) return null;
        Shader? shader = Shader.Find(ShaderName);
        if (shader == null || !shader.isSupported)
        {
            _shaderMissing = true;
            Plugin.Log.LogWarning($"Rain: no {ShaderName} shader in this game build, the rain stays dark.");
            return null;
        }

        // Tracked so Restore destroys the material and its texture along with the emitters.
        Material material = Objects.Track(new Material(shader) { name = MaterialName });
        // The streak texture's alpha shapes each stretched particle quad.
        material.SetTexture("_BaseMap", Objects.Track(StreakTexture()));
        ParticleMaterials.MakeAdditive(material);
        _material = material;
        return material;
    }

    private static Texture2D StreakTexture()
    {
        var texture = new Texture2D(StreakWidth, StreakHeight, TextureFormat.RGBA32, true)
        {
            name = MaterialName,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        for (int y = 0; y < StreakHeight; y++)
        {
            // Taper along the length, gaussian falloff across the width.
            float along = (y + 0.5f) / StreakHeight;
            // The taper is near 0 toward both ends and 1 at the middle of the length.
            float taper = Mathf.Sin(along * Mathf.PI);
            for (int x = 0; x < StreakWidth; x++)
            {
                float across = (x + 0.5f) / StreakWidth * 2f - 1f;
                // across spans ±0.875, so alpha across the width runs from about 0.94 at the
                // centre columns to about 0.05 at the edges.
                float alpha = Mathf.Exp(-across * across * 4f) * taper;
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        // Mipmaps are built from the filled base level.
        texture.Apply(updateMipmaps: true);
        return texture;
    }

    private static Gradient FadeGradient()
    {
        var gradient = new Gradient();
        gradient.SetKeys(
            [new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)],
            [new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
             new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f)]);
        return gradient;
    }

    // Per-storm pairing: our emitter and the storm's own rain renderer, whose
    // enabled state gates our emission.
    private sealed class Streaks(ParticleSystem system, ParticleSystemRenderer? vanilla)
    {
        public ParticleSystem? System { get; } = system;
        public ParticleSystemRenderer? Vanilla { get; } = vanilla;
    }
}
