using System;
using System.Collections.Generic;
using Common.Lifecycle;
using UnityEngine;

namespace Lightless.Lighting;

/// <summary>
/// Gives every lit flare a point light and dims its plume as the burn runs out. Tick is meant to
/// run once a frame: each call adds Time.deltaTime to every lit flare's burn and stamps it with
/// Time.frameCount.
/// </summary>
internal static class FlareLight
{
    /// <summary>
    /// Name of the light object put on a flare, which is also what
    /// `SweepPredecessor` looks for.
    /// </summary>
    private const string LightName = "Lightless.FlareLight";

    /// <summary>
    /// How often flares are counted, not every frame.
    /// </summary>
    private const float RefreshInterval = 0.5f;

    /// <summary>
    /// Height above the flare taken as its flame when it has no plume.
    /// </summary>
    private const float TipHeight = 0.3f;

    private const float FlickerDepth = 0.25f;

    /// <summary>
    /// How far away a surface can be to count as the one a resting flare
    /// lies against.
    /// </summary>
    private const float SurfaceReach = 1f;

    /// <summary>
    /// How far in front of that surface a resting flare's light starts its lift.
    /// </summary>
    private const float SurfaceGap = 0.05f;

    /// <summary>
    /// A dropped flare moving slower than this counts as resting.
    /// </summary>
    private const float RestingSpeed = 0.5f;

    /// <summary>
    /// A placement made this close to where the flare now is is reused
    /// instead of recomputed.
    /// </summary>
    private const float ReplaceDistance = 0.1f;

    /// <summary>
    /// Time multipliers of the two Perlin samples fed to FlareRules.Flicker; at 17 the fast one
    /// moves through the noise well over five times as fast as the slow one at 3.
    /// </summary>
    private const float SlowFlickerSpeed = 3f;

    private const float FastFlickerSpeed = 17f;

    private const int PuffSize = 64;

    /// <summary>
    /// The 26 unit directions from a cube's centre to its faces, edges and corners, built once.
    /// </summary>
    private static readonly Vector3[] SurfaceProbes = Probes();

    /// <summary>
    /// Every light, material and texture made here is tracked, so Restore can destroy them all at
    /// once.
    /// </summary>
    private static readonly ModObjects Objects = new();

    private static readonly List<Flare> Flares = [];

    /// <summary>
    /// Keyed by the flare's item data guid. Entries outlive their flare going out and are only
    /// dropped in Restore.
    /// </summary>
    private static readonly Dictionary<Guid, Burn> Burns = [];

    private static readonly List<Light> ShiningLights = [];

    /// <summary>
    /// The shining lights as of this frame, for everything else to weigh light
    /// against. Empty off the island, with the mod off, or the flare off.
    /// </summary>
    public static IReadOnlyList<Light> Shining => ShiningLights;

    /// <summary>
    /// The material every shown plume wears, made the first time a plume is
    /// captured. Null on a build whose particle shader cannot be found; every
    /// caller is then a no-op and the smoke keeps its own look.
    /// </summary>
    private static Material _smoke;
    /// <summary>
    /// Set after a failed shader lookup so the lookup and its warning happen once; cleared in
    /// Restore.
    /// </summary>
    private static bool _smokeMissing;

    /// <summary>
    /// The URP particle shader the smoke material is made from.
    /// </summary>
    private const string SmokeShaderName = "Universal Render Pipeline/Particles/Unlit";

    private const string SmokeMaterialName = "Lightless.FlareSmoke";

    /// <summary>
    /// RGB of the smoke material's base colour, every channel equal so that
    /// nothing shifts its colour. Headroom for the clouds without washing
    /// them out.
    /// </summary>
    private const float SmokeBrightness = 1.2f;

    private static float _nextRefresh;

    /// <summary>
    /// -1 matches no list count, so the first active Tick always rebuilds the flare list.
    /// </summary>
    private static int _itemCount = -1;

    private static bool Active =>
        Plugin.Settings.DarknessEnabled.Value
        && Plugin.Settings.FlareEnabled.Value
        && (GameHandler.IsOnIsland || Darkness.NightOverride.AirportDark);

    /// <summary>
    /// Sweeps the light a predecessor mod version wrote onto a flare.
    /// </summary>
    internal static void SweepPredecessor()
    {
        Lights.SweepNamed(LightName);
    }

    public static void Tick()
    {
        if (!Active)
        {
            Restore();
            return;
        }

        // The flare list is rebuilt every half second, at once when the item count changes, or
        // when Lights.AnyDestroyed reports on the cached list.
        if (Time.unscaledTime >= _nextRefresh
            || Item.ALL_ITEMS.Count != _itemCount
            || Lights.AnyDestroyed(Flares))
        {
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            _itemCount = Item.ALL_ITEMS.Count;
            Flares.Clear();

            foreach (var item in Item.ALL_ITEMS)
            {
                if (item != null && item.TryGetComponent(out Flare flare))
                {
                    Flares.Add(flare);
                }
            }
        }

        // Begin must come before any LitSeconds call of this Tick and End after the last one.
        var (ownBurn, ownRange) = FlareSync.Begin(
            Plugin.Settings.FlareBurnSeconds.Value,
            Plugin.Settings.FlareRange.Value);

        // Burns the loop below does not stamp with this frame lose their light after it.
        var now = Time.frameCount;

        ShiningLights.Clear();

        foreach (var flare in Flares)
        {
            if (flare == null
                || flare.item == null
                || flare.item.data == null
                || !IsLit(flare))
            {
                continue;
            }

            // Keyed by the item data guid rather than the component, so the burn seconds survive
            // the flare list being rebuilt.
            if (!Burns.TryGetValue(flare.item.data.guid, out var burn))
            {
                burn = new Burn(flare.item.data.guid);
                Burns.Add(burn.Guid, burn);
            }

            burn.SeenFrame = now;
            // Only counts while the flare is lit and listed; unlit time adds nothing.
            burn.Seconds += Time.deltaTime;

            var strength = FlareRules.Strength(
                FlareSync.LitSeconds(burn.Guid, burn.Seconds), ownBurn);

            // Runs before the strength check so a spent flare's plume is still faded to zero and
            // stopped, even though its light is removed.
            FadePlume(burn, flare, strength);

            if (strength <= 0f)
            {
                DestroyLight(burn);
                continue;
            }

            // Unity's null check also catches a light destroyed along with its flare, and a new
            // one is made.
            var light = burn.Light != null ? burn.Light : CreateLight(burn, flare);
            Shine(burn, flare, light, strength, ownRange, Plugin.Settings.FlareIntensity.Value);
            ShiningLights.Add(light);
        }

        // A burn missed this frame, being unlit, gone or no longer listed, loses its light but
        // keeps its seconds.
        foreach (var burn in Burns.Values)
        {
            if (burn.SeenFrame != now)
            {
                DestroyLight(burn);
            }
        }

        // After the loop, so the host prunes against this frame's sightings.
        FlareSync.End();
    }

    /// <summary>
    /// Takes the lights off the flares and gives the shared budget back, for
    /// when the mod is switched off mid-round. Safe to call unconditionally.
    /// </summary>
    public static void Restore()
    {
        FlareSync.Reset();

        // Plumes go back to their own material before DestroyAll destroys the smoke material they
        // may be wearing.
        foreach (var burn in Burns.Values)
        {
            burn.Plume.Restore();
        }

        Objects.DestroyAll();
        // Its material was just destroyed; the next capture makes a new one.
        _smoke = null;
        _smokeMissing = false;
        Burns.Clear();
        Flares.Clear();
        ShiningLights.Clear();
        _nextRefresh = 0f;
        _itemCount = -1;
    }

    private static bool IsLit(Flare flare)
    {
        return flare.HasData(DataEntryKey.FlareActive) && flare.GetData<BoolItemData>(DataEntryKey.FlareActive).Value;
    }

    private static Light CreateLight(Burn burn, Flare flare)
    {
        var lightObject = Objects.Track(new GameObject(LightName));
        lightObject.transform.SetParent(flare.transform, false);

        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.shadows = LightShadows.None;
        light.intensity = 0f;

        burn.Light = light;

        return light;
    }

    private static void DestroyLight(Burn burn)
    {
        if (burn.Light != null)
        {
            Objects.Destroy(burn.Light.gameObject);
        }

        burn.Light = null;
    }

    private static void Shine(Burn burn, Flare flare, Light light, float strength, float range, float intensity)
    {
        // Hue and saturation come from the flare and value is forced to 1, so a dark colour still
        // lights fully: (0.5, 0, 0) gives (1, 0, 0).
        Color.RGBToHSV(flare.flareColor, out var hue, out var saturation, out _);
        light.color = Color.HSVToRGB(hue, saturation, 1f);

        var plume = PlumeOf(flare);
        var tip = plume != null
            ? plume.transform.position
            : flare.transform.position + (Vector3.up * TipHeight);

        light.transform.position = LightPosition(burn, flare, tip);

        // The seed offset of 31.7 makes the fast sample read a different row of the noise from the
        // slow one.
        var flicker = FlareRules.Flicker(
            Mathf.PerlinNoise(Time.time * SlowFlickerSpeed, burn.Seed),
            Mathf.PerlinNoise(Time.time * FastFlickerSpeed, burn.Seed + 31.7f),
            FlickerDepth);

        // Reach shrinks while it burns out, and the intensity along with it
        // — a dim light should not still throw a wide, bright pool.
        light.range = FlareRules.Reach(range, strength);
        light.intensity = intensity * strength * flicker;
    }

    /// <summary>
    /// Where a flare's light is. A flare resting on the ground has its light
    /// lifted away from the surface it lies against, until it fits in the
    /// open; the placement is kept until the flare moves. Anywhere else the
    /// light is two metres above the tip.
    /// </summary>
    private static Vector3 LightPosition(Burn burn, Flare flare, Vector3 tip)
    {
        var item = flare.item;
        var body = item.rig;
        // Resting means lying on the ground with a body that is kinematic or slower than 0.5 m/s,
        // compared squared (0.25) to skip the root.
        var resting = item.itemState == ItemState.Ground
            && body != null
            && (body.isKinematic || body.linearVelocity.sqrMagnitude < RestingSpeed * RestingSpeed);

        if (!resting)
        {
            burn.PlacedFor = null;
            return tip + (Vector3.up * 2f);
        }

        var at = flare.transform.position;

        // Placement is redone only once the flare is more than 0.1 m (0.01 squared) from where it
        // was placed. It is kept as an offset, so smaller drift carries the light along.
        if (!burn.PlacedFor.HasValue || (burn.PlacedFor.Value - at).sqrMagnitude > ReplaceDistance * ReplaceDistance)
        {
            burn.PlacedFor = at;
            burn.LightOffset = Place(at, tip) - at;
        }

        return at + burn.LightOffset;
    }

    private static Vector3 Place(Vector3 at, Vector3 tip)
    {
        var mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        var surfaceNormal = SurfaceNormal(at, mask);
        var normal = surfaceNormal.HasValue
            ? Vectors.ToNumerics(surfaceNormal.Value) : (System.Numerics.Vector3?)null;

        var onGround = FlarePlacement.OnGround(normal);
        // surfaceNormal has a value here whenever onGround is false, since OnGround counts a
        // missing normal as ground. Off the ground the lift starts 0.05 m out along the normal and
        // runs 2.3 m instead of 2 m.
        var origin = onGround ? tip : at + (surfaceNormal.Value * SurfaceGap);
        var lift = onGround ? FlarePlacement.LiftMetres : FlarePlacement.LiftMetres + TipHeight;
        var direction = Vectors.ToUnity(FlarePlacement.LiftDirection(normal));

        // The ray reaches 0.3 m past the lift, 2.3 m on ground and 2.6 m off it, so a surface just
        // beyond the lift's end still holds the light Clearance away.
        var blockedAt = Physics.Raycast(
                origin, direction, out var hit, lift + TipHeight, mask,
                QueryTriggerInteraction.Ignore)
            ? hit.distance : (float?)null;

        return origin + (direction * FlarePlacement.LiftDistance(lift, blockedAt));
    }

    /// <summary>
    /// Each hit shortens the reach, so the nearest surface within 1 m across all probes gives the
    /// normal.
    /// </summary>
    private static Vector3? SurfaceNormal(Vector3 at, int mask)
    {
        Vector3? normal = null;
        var reach = SurfaceReach;

        foreach (var direction in SurfaceProbes)
        {
            if (Physics.Raycast(at, direction, out var hit, reach, mask, QueryTriggerInteraction.Ignore))
            {
                reach = hit.distance;
                normal = hit.normal;
            }
        }

        return normal;
    }

    /// <summary>
    /// The 3×3×3 offsets minus the centre give 26 directions; normalizing keeps a diagonal probe
    /// from reaching farther than an axis one.
    /// </summary>
    private static Vector3[] Probes()
    {
        var directions = new List<Vector3>();

        for (var x = -1; x <= 1; x++)
        {
            for (var y = -1; y <= 1; y++)
            {
                for (var z = -1; z <= 1; z++)
                {
                    if (x != 0 || y != 0 || z != 0)
                    {
                        directions.Add(new Vector3(x, y, z).normalized);
                    }
                }
            }
        }

        return [.. directions];
    }

    /// <summary>
    /// The plume lives on the tracker of the flare's TrackableNetworkObject, not on the flare; null
    /// when there is no tracker or it has no ParticleSystem.
    /// </summary>
    private static ParticleSystem PlumeOf(Flare flare)
    {
        if (!flare.TryGetComponent(out TrackableNetworkObject trackable) || !trackable.hasTracker)
        {
            return null;
        }

        return trackable.currentTracker.TryGetComponent(out ParticleSystem plume)
            ? plume
            : null;
    }

    private static void FadePlume(Burn burn, Flare flare, float strength)
    {
        var plume = PlumeOf(flare);

        // Followed before the null check, so a plume that changed or went away is handed back
        // first.
        burn.Plume.Follow(plume);

        if (plume == null)
        {
            return;
        }

        // At full strength the plume runs as it was captured, and is started
        // again should it have been stopped.
        if (strength >= 1f)
        {
            burn.Plume.Reset();

            if (!plume.isPlaying)
            {
                plume.Play(true);
            }

            return;
        }

        burn.Plume.Fade(strength);
    }

    /// <summary>
    /// Alpha is forced to 1 and only RGB scales: (0.8, 0.6, 0.4) at 0.5 gives (0.4, 0.3, 0.2, 1).
    /// </summary>
    private static Color Scaled(Color color, float strength)
    {
        return new Color(color.r * strength, color.g * strength, color.b * strength, 1f);
    }

    /// <summary>
    /// White over the plume's life, faded by the alpha keys the flare rules
    /// give.
    /// </summary>
    private static Gradient SmokeGradient()
    {
        var keys = FlareRules.SmokeAlphaKeys;
        var alpha = new GradientAlphaKey[keys.Length];

        for (var i = 0; i < keys.Length; i++)
        {
            // The rules give (time, alpha) while GradientAlphaKey takes alpha first, hence the
            // swap.
            var (fraction, value) = keys[i];
            alpha[i] = new GradientAlphaKey(value, fraction);
        }

        var gradient = new Gradient();
        gradient.SetKeys(
            [
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f),
            ],
            alpha);
        return gradient;
    }

    /// <summary>
    /// The URP particle shader with a soft puff texture on it, made once and
    /// blended additively so the plume glows.
    /// </summary>
    private static Material SmokeMaterial()
    {
        if (_smoke != null)
        {
            return _smoke;
        }

        if (_smokeMissing)
        {
            return null;
        }

        var shader = Shader.Find(SmokeShaderName);
        // A shader that exists but cannot run on this device counts as missing too.
        if (shader == null || !shader.isSupported)
        {
            _smokeMissing = true;
            Plugin.Log.LogWarning($"Flare: no {SmokeShaderName} shader in this game build, the flare smoke stays dark.");
            return null;
        }

        var material = Objects.Track(new Material(shader) { name = SmokeMaterialName });
        material.SetTexture("_BaseMap", Objects.Track(SoftPuff()));
        material.SetColor("_BaseColor", new Color(SmokeBrightness, SmokeBrightness, SmokeBrightness, 1f));
        ParticleMaterials.MakeAdditive(material);
        _smoke = material;
        return material;
    }

    /// <summary>
    /// A white disc that fades to nothing at its edge, so a square puff
    /// sprite does not square the smoke.
    /// </summary>
    private static Texture2D SoftPuff()
    {
        var texture = new Texture2D(PuffSize, PuffSize, TextureFormat.RGBA32, true)
        {
            name = SmokeMaterialName,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };

        var half = PuffSize / 2f;

        for (var y = 0; y < PuffSize; y++)
        {
            for (var x = 0; x < PuffSize; x++)
            {
                // Pixel centres are mapped onto -1..1, then one minus the radius: 1 in the middle,
                // 0 at the rim and beyond, so the corners stay clear.
                var dx = (x + 0.5f) / half - 1f;
                var dy = (y + 0.5f) / half - 1f;
                var distance = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                // Smoothstep of that, 3d² − 2d³, for a soft edge: d = 0.5 gives 0.5, d = 0.25
                // gives about 0.16.
                var alpha = distance * distance * (3f - (2f * distance));

                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }

        texture.Apply(true);
        return texture;
    }

    /// <summary>
    /// One flare's plume as this mod found it. `Loop` is forced on and the
    /// material swapped for exactly as long as this mod is watching the
    /// plume, and both go back the way the flare had them.
    /// </summary>
    private sealed class PlumeState
    {
        private ParticleSystem _plume;
        private float _rate;
        private float _distanceRate;
        private Color _color;
        /// <summary>
        /// Whether Fade has changed the plume since the last Reset, so Reset writes nothing over a
        /// plume never faded.
        /// </summary>
        private bool _touched;

        private bool _loop;
        private bool _looped;

        // The material and colour over lifetime the plume brought along are
        // remembered, not just overwritten, so that handing them back puts it
        // the way it was.
        private bool _glowing;

        private ParticleSystemRenderer _renderer;
        private Material _material;
        private ParticleSystem.MinMaxGradient _overLifetime;
        private bool _overLifetimeEnabled;

        public void Follow(ParticleSystem plume)
        {
            // Same plume, nothing to do; any other plume, null included, first has the old one
            // restored.
            if (plume == _plume)
            {
                return;
            }

            Restore();
            _plume = plume;

            if (plume != null)
            {
                Capture(plume);
            }
        }

        /// <summary>
        /// Scales the plume's emission to `strength` times what it had, and
        /// its start colour too while it wears the smoke material.
        /// </summary>
        public void Fade(float strength)
        {
            if (_plume == null)
            {
                return;
            }

            _touched = true;

            var emission = _plume.emission;
            emission.rateOverTimeMultiplier = _rate * strength;
            emission.rateOverDistanceMultiplier = _distanceRate * strength;

            if (_glowing)
            {
                var main = _plume.main;
                main.startColor = Scaled(_color, strength);
            }

            // StopEmitting lets particles already out finish their life instead of vanishing.
            if (strength <= 0f)
            {
                if (_plume.isEmitting)
                {
                    _plume.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
            else if (!_plume.isEmitting)
            {
                _plume.Play(true);
            }
        }

        /// <summary>
        /// Restores every module the fade touched, for when the flare goes
        /// back to burning full.
        /// </summary>
        public void Reset()
        {
            if (_plume != null && _touched)
            {
                var emission = _plume.emission;
                emission.rateOverTimeMultiplier = _rate;
                emission.rateOverDistanceMultiplier = _distanceRate;

                if (_glowing)
                {
                    var main = _plume.main;
                    main.startColor = _color;
                }

                if (!_plume.isEmitting)
                {
                    _plume.Play(true);
                }
            }

            _touched = false;
        }

        /// <summary>
        /// Restore before following something else, or losing the tracker
        /// for good — it is the only record of what the plume was.
        /// </summary>
        public void Restore()
        {
            // Reset comes first while _plume is still set; _plume itself is left for Follow to
            // replace.
            Reset();

            // Material and colour over lifetime are put back only if Capture swapped them.
            if (_glowing && _plume != null && _renderer != null)
            {
                _renderer.sharedMaterial = _material;

                var overLifetime = _plume.colorOverLifetime;
                overLifetime.color = _overLifetime;
                overLifetime.enabled = _overLifetimeEnabled;
            }

            if (_looped && _plume != null)
            {
                var main = _plume.main;
                main.loop = _loop;
            }

            _looped = false;
            _glowing = false;
            _renderer = null;
            _material = null;
        }

        private void Capture(ParticleSystem plume)
        {
            var emission = plume.emission;
            _rate = emission.rateOverTimeMultiplier;
            _distanceRate = emission.rateOverDistanceMultiplier;

            var main = plume.main;
            _color = main.startColor.color;

            _loop = main.loop;
            _looped = true;
            main.loop = true;

            var material = SmokeMaterial();
            // Nothing is swapped without the material or a renderer, or when the renderer already
            // wears the smoke material, since capturing then would record the smoke as the plume's
            // own.
            if (material == null || !plume.TryGetComponent(out ParticleSystemRenderer renderer)
                || renderer.sharedMaterial == material)
            {
                return;
            }

            var overLifetime = plume.colorOverLifetime;
            _renderer = renderer;
            _material = renderer.sharedMaterial;
            _overLifetime = overLifetime.color;
            _overLifetimeEnabled = overLifetime.enabled;

            renderer.sharedMaterial = material;

            overLifetime.enabled = true;
            overLifetime.color = SmokeGradient();

            _glowing = true;
        }
    }

    /// <summary>
    /// What one lit flare is up to: how long it has burned here, its light,
    /// where that light was placed, and its plume.
    /// </summary>
    private sealed class Burn(Guid guid)
    {
        public Guid Guid { get; } = guid;

        /// <summary>
        /// Keeps every flare's flicker phase different from its neighbours'.
        /// </summary>
        public float Seed { get; } = Math.Abs(guid.GetHashCode() % 1000);

        public float Seconds;
        /// <summary>
        /// -1 matches no frame count, so a new burn reads as unseen until stamped.
        /// </summary>
        public int SeenFrame = -1;

        public Light Light;
        public Vector3? PlacedFor;
        public Vector3 LightOffset;

        public PlumeState Plume { get; } = new();
    }
}
