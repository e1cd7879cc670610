using System.Collections.Generic;
using Peak;
using UnityEngine;

namespace Lightless.Lighting;

/// Burning campfires cast their own warm light into the darkness.
///
/// The glow is a real point light on each lit safe zone, faded in and out
/// rather than switched, so it does not flash when the fire goes out. One light
/// per zone, destroyed once its zone is out and faded or gone.
///
/// Zones that already carry a light of their own are passed over.
internal static class FireGlow
{
    private const string GlowName = "Lightless.FireGlow";
    private const float HeightAboveZone = 1f;
    private const float FadePerSecond = 1.5f;
    private const float FlickerSpeed = 3f;
    private const float FlickerAmount = 0.15f;
    private static readonly Color GlowColor = new(1f, 0.55f, 0.2f);

    private static readonly Dictionary<GloomSafeZone, Glow> Glows = new();

    /// <summary>
    /// Scratch list. Zones are dropped after the loop, since removing from Glows while enumerating
    /// it would throw.
    /// </summary>
    private static readonly List<GloomSafeZone> Finished = new();

    private static bool Active =>
        Plugin.Settings.DarknessEnabled.Value &&
        Plugin.Settings.FireGlowIntensity.Value > 0f &&
        GameHandler.IsOnIsland;

    public static void Tick()
    {
        // Clears every glow on each frame while inactive, so turning the setting off or leaving
        // the island removes them.
        if (!Active)
        {
            Restore();
            return;
        }

        // Catches zones that appear during the run as well as the scene's own.
        foreach (var zone in GloomSafeZone.ALL_GLOOM_SAFE_ZONES)
        {
            // Only lit zones get a glow. An unlit zone is picked up once it lights.
            if (zone != null && zone.isLit && !Glows.ContainsKey(zone) &&
                BringsNoLight(zone))
                Glows.Add(zone, new Glow(zone));
        }

        var intensity = Plugin.Settings.FireGlowIntensity.Value;
        var rangeScale = Plugin.Settings.FireGlowRangeScale.Value;

        foreach (var (zone, glow) in Glows)
        {
            if (zone == null || !glow.Update(zone.isLit, intensity, rangeScale))
                Finished.Add(zone!);
        }

        foreach (var zone in Finished)
        {
            Glows[zone].Destroy();
            Glows.Remove(zone);
        }
        Finished.Clear();
    }

    public static void Restore()
    {
        foreach (var glow in Glows.Values)
            glow.Destroy();
        Glows.Clear();
    }

    /// The zone's full footprint: the larger of its protection radius and its
    /// visual radius plus falloff.
    internal static float SafeRadius(GloomSafeZone zone) =>
        Mathf.Max(zone.statusProtectionRadius,
                  zone.visualRadius + zone.falloff);

    /// The reach of a zone's glow at the current range scale.
    internal static float Reach(GloomSafeZone zone) =>
        LightFalloff.FireReach(
            SafeRadius(zone), Plugin.Settings.FireGlowRangeScale.Value,
            Glows.ContainsKey(zone));

    private static bool BringsNoLight(GloomSafeZone zone)
    {
        foreach (var light in
            zone.GetComponentsInChildren<Light>(includeInactive: true))
        {
            // Any light other than a glow made here means the zone brings its own.
            if (light.name != GlowName) return false;
        }

        return true;
    }

    private sealed class Glow
    {
        private readonly Light _light;
        private readonly float _radius;
        /// <summary>
        /// A per-glow noise offset, so nearby fires do not flicker in step.
        /// </summary>
        private readonly float _seed = Random.value * 100f;
        private float _strength;

        public Glow(GloomSafeZone zone)
        {
            _radius = FireGlow.SafeRadius(zone);

            var host = new GameObject(GlowName);
            host.transform.SetParent(zone.transform, false);
            // Set after parenting, so the glow sits one metre above the zone's origin in world
            // space.
            host.transform.position =
                zone.transform.position + Vector3.up * HeightAboveZone;

            _light = host.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = GlowColor;
            _light.shadows = LightShadows.None;
            _light.intensity = 0f;
        }

        /// False once the fire is out and the glow has faded, or the light is gone.
        public bool Update(bool lit, float intensity, float rangeScale)
        {
            if (_light == null) return false;

            // At 1.5 per second, a full fade in or out takes about 0.67 s.
            _strength = Mathf.MoveTowards(
                _strength, lit ? 1f : 0f, FadePerSecond * Time.deltaTime);

            // Perlin noise near 0..1 gives a factor near 0.85..1.15 with FlickerAmount 0.15.
            var flicker = 1f + (Mathf.PerlinNoise(Time.time * FlickerSpeed, _seed) - 0.5f)
                             * 2f * FlickerAmount;

            // Radius is fixed at creation. For example, a radius of 10 at scale 1.5 reaches 15 m.
            _light.range = _radius * rangeScale;
            _light.intensity = intensity * _strength * flicker;

            // The glow stays alive while it fades out after the fire goes out.
            return lit || _strength > 0f;
        }

        public void Destroy()
        {
            if (_light != null) Object.Destroy(_light.gameObject);
        }
    }
}
