/*
 * Draws a small swarm of glowing quads around each unopened piece of luggage every frame, without
 * adding objects to the scene. Every few seconds Refresh rescans all luggage. It reuses pooled
 * TrackedLuggage records and stamps each eligible case with the current generation, then retires
 * records that missed the stamp once they have faded to zero. Tick fades each record's Shown
 * toward a target from FireflyRules and draws one mesh per firefly, with the shared quad, the glow
 * material and a property block that carries colour and alpha. Clear and Restore return records to
 * the pool, and Restore also destroys the material.
 */
using System.Collections.Generic;
using Lightless.Dread;
using UnityEngine;

namespace Lightless.Fireflies;

/// <summary>
/// Unopened luggage on the island draws a small swarm of fireflies around it. They fade in and
/// out with the view angle, the distance and a nearby stalker. Respawn chests are left out.
/// </summary>
internal static class LuggageFireflies
{
    /// <summary>
    /// The scan of ALL_LUGGAGE runs at most once per this many seconds of game time.
    /// </summary>
    private const float RefreshSeconds = 3f;
    private const float ReadableDistance = 12f;
    /// <summary>
    /// Added to the case's horizontal radius to give the wander range, so fireflies circle just
    /// outside the case.
    /// </summary>
    private const float OrbitMargin = 0.35f;
    private const float RiseAboveCentre = 0.7f;

    private static readonly Color GlowColor = new(0.78f, 1f, 0.32f, 1f);

    /// <summary>The glow material's colour property.</summary>
    private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");

    /// <summary>
    /// A record stays here after its luggage drops out of the scan, until its Shown reaches zero.
    /// </summary>
    private static readonly Dictionary<Luggage, TrackedLuggage> Tracked = new();
    /// <summary>
    /// Scratch list so that Refresh never removes from the dictionary while it is enumerating it.
    /// </summary>
    private static readonly List<Luggage> Stale = new();
    /// <summary>
    /// Records released by Refresh and Clear, reused before any new one is allocated.
    /// </summary>
    private static readonly Stack<TrackedLuggage> Pool = new();

    private static Material? _material;
    private static MaterialPropertyBlock? _block;
    /// <summary>
    /// Latches a failed material creation so the attempt and its warning happen once until Restore.
    /// </summary>
    private static bool _materialUnavailable;
    private static float _nextRefresh;
    /// <summary>
    /// Incremented on each Refresh; a record whose Generation differs was not found in the latest
    /// scan.
    /// </summary>
    private static int _generation;

    public static void Tick()
    {
        var settings = Plugin.Settings;
        var camera = DarkSpots.ViewCamera;

        // Any of these drops every record at once, with no fade-out.
        if (!settings.FirefliesEnabled.Value || !settings.DarknessEnabled.Value
            || !GameHandler.IsOnIsland || camera == null)
        {
            if (Tracked.Count > 0)
                Clear();
            return;
        }

        // _nextRefresh is zero after Clear or Restore, so the first eligible frame scans straight
        // away.
        if (Time.time >= _nextRefresh)
        {
            _nextRefresh = Time.time + RefreshSeconds;
            Refresh();
        }
        if (Tracked.Count == 0)
            return;

        var material = GlowMaterial();
        if (material == null)
            return;
        _block ??= new MaterialPropertyBlock();

        var eye = camera.transform;
        var eyePos = eye.position;
        var eyeForward = eye.forward;
        float range = settings.FirefliesRange.Value;
        float fullAngle = settings.FirefliesFullAngle.Value;
        float fadeAngle = settings.FirefliesFadeAngle.Value;
        int countFar = settings.FirefliesCountFar.Value;
        int countNear = settings.FirefliesCountNear.Value;
        float brightness = settings.FirefliesBrightness.Value;
        float size = settings.FirefliesSize.Value;
        float rise = settings.FirefliesRiseScale.Value;
        float flickerRadius = settings.StalkerFlickerRadius.Value;
        Vector3? stalker = StalkerPosition();

        int layer = RenderLayer(camera);
        var quad = DreadEyes.SharedQuad;

        float dt = Time.deltaTime;
        double time = Time.timeAsDouble;
        // One unit of slack past the range, so a case that has just left range keeps fading rather
        // than freezing while still visible.
        float farKeep = range + 1f;

        foreach (var body in Tracked.Values)
        {
            // The luggage was destroyed since the last scan; it is hidden at once so a later
            // Refresh can retire its record.
            if (body.Luggage == null)
            {
                body.Shown = 0f;
                continue;
            }

            var toCentre = body.Centre - eyePos;
            float dist = toCentre.magnitude;
            // Far off and already faded out: nothing to update or draw.
            if (dist > farKeep && body.Shown <= 0f)
                continue;

            float distToStalker = stalker.HasValue
                ? Vector3.Distance(stalker.Value, body.Centre)
                : float.PositiveInfinity;
            float targetShown = FireflyRules.Visibility(new FireflySight(
                Vector3.Angle(eyeForward, toCentre), dist, body.Radius, distToStalker,
                body.Luggage.IsOpen, fullAngle, fadeAngle, range, flickerRadius));
            body.Shown = FireflyRules.Fade(body.Shown, targetShown, dt);

            // The count can be zero, and then nothing is drawn, though Shown still fades.
            int count = FireflyRules.CountAt(dist, range, countFar, countNear);
            if (body.Shown <= FireflyRules.Invisible || count == 0 || brightness <= 0f)
                continue;

            // Past the readable distance, the quads grow with distance: at 24 units a firefly is
            // twice the size setting, and anywhere under 12 units it is the setting itself.
            float flySize = size * Mathf.Max(1f, dist / ReadableDistance);
            var flyScale = new Vector3(flySize, flySize, flySize);
            float flyRange = body.Radius + OrbitMargin;
            for (int i = 0; i < count; i++)
            {
                var (wanderX, wanderBob, wanderZ) = FireflyRules.Wander(
                    time, body.Seed, i, flyRange, body.Rise * rise);
                var position = body.Centre + new Vector3(wanderX, wanderBob, wanderZ);
                var toEye = position - eyePos;
                // A firefly on the camera would give LookRotation a zero vector, so it is skipped.
                if (toEye.sqrMagnitude < 0.0001f)
                    continue;

                float glow = brightness * FireflyRules.Blink(time, body.Seed, i);
                // The RGB channels carry the blink-scaled brightness, and alpha carries the fade.
                _block.SetColor(BaseColorProperty, new Color(
                    GlowColor.r * glow, GlowColor.g * glow, GlowColor.b * glow, body.Shown));

                // One quad, every firefly: DrawMesh writes no object into the scene.
                var matrix = Matrix4x4.TRS(position, Quaternion.LookRotation(toEye, Vector3.up), flyScale);
                Graphics.DrawMesh(quad, matrix, material, layer, camera, 0, _block,
                    castShadows: false, receiveShadows: false, useLightProbes: false);
            }
        }
    }

    public static void Restore()
    {
        Clear();
        Pool.Clear();
        if (_material != null)
            Object.Destroy(_material);
        _material = null;
        _block = null;
        _materialUnavailable = false;
        _nextRefresh = 0f;
        _generation = 0;
    }

    private static void Refresh()
    {
        _generation++;

        // Open cases, respawn chests and inactive objects get no stamp, so a case that opens
        // leaves the scan and its record is handled as stale.
        foreach (var luggage in Luggage.ALL_LUGGAGE)
        {
            if (luggage == null || luggage.IsOpen || luggage is RespawnChest
                || !luggage.gameObject.activeInHierarchy)
                continue;

            if (!Tracked.TryGetValue(luggage, out var body))
            {
                body = Pool.Count > 0 ? Pool.Pop() : new TrackedLuggage();
                body.Track(luggage);
                Tracked[luggage] = body;
            }
            body.Generation = _generation;
        }

        // A body no longer in the scene keeps fading until it is gone, then retires.
        foreach (var entry in Tracked)
        {
            var body = entry.Value;
            // A stale record that is still visible stays tracked; it retires on a later scan once
            // Shown has fallen to zero.
            if (body.Generation != _generation && body.Shown <= 0f)
                Stale.Add(entry.Key);
        }
        foreach (var luggage in Stale)
        {
            if (!Tracked.TryGetValue(luggage, out var body))
                continue;
            Tracked.Remove(luggage);
            // Pooled records hold no luggage reference; Track sets it again on reuse.
            body.Luggage = null;
            Pool.Push(body);
        }
        Stale.Clear();
    }

    private static void Clear()
    {
        foreach (var body in Tracked.Values)
        {
            body.Luggage = null;
            Pool.Push(body);
        }
        Tracked.Clear();
        Stale.Clear();
        _nextRefresh = 0f;
    }

    private static Vector3? StalkerPosition()
    {
        var body = Stalker.StalkerBrain.Body;
        if (body == null || !Stalker.StalkerBrain.IsOut)
            return null;
        return body.Center;
    }

    /// <summary>
    /// The eyes' unlit glow material, made once; if the game build has none, that is logged once
    /// and not tried again.
    /// </summary>
    private static Material? GlowMaterial()
    {
        if (_material != null || _materialUnavailable)
            return _material;
        _material = DreadEyes.NewGlowMaterial("Lightless.Fireflies");
        if (_material == null)
        {
            _materialUnavailable = true;
            Plugin.Log.LogWarning(
                "Fireflies: no unlit glow material in this game build, no fireflies will show.");
        }
        return _material;
    }

    /// <summary>TransparentFX when the camera draws that layer, else the default layer.</summary>
    private static int RenderLayer(Camera camera)
    {
        int index = LayerMask.NameToLayer("TransparentFX");
        // If TransparentFX were layer 1, it is used only when bit 1 << 1 of the culling mask is
        // set; an unknown layer name gives -1 and falls back to layer 0.
        return index >= 0 && (camera.cullingMask & (1 << index)) != 0 ? index : 0;
    }

    private sealed class TrackedLuggage
    {
        public Luggage? Luggage;
        public Vector3 Centre;
        public float Radius;
        public float Rise;
        public int Seed;
        public float Shown;
        public int Generation;

        public void Track(Luggage luggage)
        {
            Luggage = luggage;

            // Bounds rather than the transform, which can sit well off the metal.
            var renderers = luggage.meshRenderers;
            // With no renderers, a 1 by 0.8 by 1 box centred on the transform position is used.
            var bounds = renderers is { Length: > 0 }
                ? HelperFunctions.GetTotalBounds(renderers)
                : new Bounds(luggage.transform.position, new Vector3(1f, 0.8f, 1f));
            Centre = bounds.center;
            // Radius is the larger horizontal half-extent, never below 0.3. Rise is the
            // half-height, at least 0.2, plus 0.7: a 0.5 half-height gives 1.2.
            Radius = Mathf.Max(bounds.extents.x, bounds.extents.z, 0.3f);
            Rise = Mathf.Max(bounds.extents.y, 0.2f) + RiseAboveCentre;
            // The instance ID gives each case its own wander and blink pattern, stable across
            // refreshes.
            Seed = luggage.GetInstanceID();
            Shown = 0f;
            // Refresh stamps the current generation right after Track, and that value is always
            // above zero.
            Generation = 0;
        }
    }
}
