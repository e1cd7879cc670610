/*
 * Keeps a flickering point light on each burning rocket exhaust and lit dynamite fuse during
 * island play while darkness and glow are on. Tick refreshes the cached Dynamite and RocketFX
 * lists when due and passes each source to Drive, which sets the target of its Glow to 0 or 1.
 * Each Glow eases toward that target, and Tick destroys it once it has faded or lost its light.
 * Objects tracks every light holder, so Restore can remove them all at once.
 */
using System.Collections.Generic;
using Common.Lifecycle;
using Peak;
using UnityEngine;
using Zorro.Settings;

namespace Lightless.Lighting;

// A small point light rides each rocket flare's fire and each lit fuse so burning items give off a glow.
internal static class ItemGlow
{
    private const string LightName = "Lightless.ItemGlow";
    private const float RefreshInterval = 0.5f;
    /// <summary>
    /// Strength moves 6 units per second, so a full fade in or out takes about a sixth of a second.
    /// </summary>
    private const float FadePerSecond = 6f;
    private const float FlickerSpeed = 14f;
    /// <summary>
    /// With Perlin noise near 0..1 the flicker factor spans about 0.7 to 1.3; noise 0.75 gives 1 +
    /// 0.25 × 2 × 0.3 = 1.15.
    /// </summary>
    private const float FlickerDepth = 0.3f;

    /// <summary>
    /// The final light intensity is Kind.Intensity × the glow setting × strength × flicker.
    /// </summary>
    private static readonly Kind Exhaust = new(new Color(1f, 0.62f, 0.25f), range: 9f, intensity: 8f);
    private static readonly Kind Fuse = new(new Color(1f, 0.72f, 0.32f), range: 4.5f, intensity: 5f);

    private static readonly ModObjects Objects = new();
    private static readonly Dictionary<Component, Glow> Glows = new();
    /// <summary>
    /// Owners to drop are gathered here and removed after the loop, since Glows cannot change while
    /// it is being enumerated.
    /// </summary>
    private static readonly List<Component> Gone = new();
    private static readonly List<RocketFX> Rockets = new();
    private static readonly List<Dynamite> Dynamites = new();

    private static float _nextRefresh;
    /// <summary>
    /// -1 matches no real item count, so the first active Tick refreshes.
    /// </summary>
    private static int _itemCount = -1;

    private static bool Active =>
        Plugin.Settings.DarknessEnabled.Value && Plugin.Settings.ItemGlowIntensity.Value > 0f
        && GameHandler.IsOnIsland;

    internal static void SweepPredecessor()
    {
        Lights.SweepNamed(LightName);
    }

    public static void Tick()
    {
        if (!Active)
        {
            // Restore runs on every inactive tick, so all glows vanish as soon as a setting turns
            // off or the island is left.
            Restore();
            return;
        }

        // The find runs on a slow clock, or when an item appears or a tended one is destroyed.
        if (Time.unscaledTime >= _nextRefresh || Item.ALL_ITEMS.Count != _itemCount
            || Lights.AnyDestroyed(Dynamites) || Lights.AnyDestroyed(Rockets))
        {
            Refresh();
        }

        var settings = Plugin.Settings;
        var intensity = settings.ItemGlowIntensity.Value;
        var rockets = settings.RocketpackGlowEnabled.Value;
        var fuses = settings.DynamiteGlowEnabled.Value;

        foreach (var rocket in Rockets)
        {
            if (rocket != null && rocket.fireVFX != null)
            {
                // A rocket is still driven when its setting is off or it stops emitting, so its
                // glow fades out rather than vanishing.
                Drive(rocket, rocket.fireVFX.transform, Exhaust, rockets && rocket.fireVFX.isEmitting, intensity);
            }
        }
        foreach (var dynamite in Dynamites)
        {
            if (dynamite != null)
            {
                Drive(dynamite, FuseParent(dynamite), Fuse, fuses && IsBurning(dynamite), intensity);
            }
        }

        // A destroyed owner compares equal to null; Update returns false once the light is gone,
        // or once the target is 0 and strength has reached 0.
        foreach (var (owner, glow) in Glows)
        {
            if (owner == null || !glow.Update(intensity))
            {
                Gone.Add(owner);
            }
        }
        foreach (var owner in Gone)
        {
            Glows[owner].Destroy(Objects);
            Glows.Remove(owner);
        }
        Gone.Clear();
    }

    public static void Restore()
    {
        Objects.DestroyAll();
        Glows.Clear();
        Gone.Clear();
        Rockets.Clear();
        Dynamites.Clear();
        // The zeroed clock and -1 count make the next active Tick refresh at once.
        _nextRefresh = 0f;
        _itemCount = -1;
    }

    private static void Refresh()
    {
        // The item count never moves as a flare burns, so the clock is what catches a rocket going off.
        _nextRefresh = Time.unscaledTime + RefreshInterval;
        _itemCount = Item.ALL_ITEMS.Count;

        Dynamites.Clear();
        foreach (var item in Item.ALL_ITEMS)
        {
            if (item != null && item.TryGetComponent(out Dynamite dynamite))
            {
                Dynamites.Add(dynamite);
            }
        }

        Rockets.Clear();
        Rockets.AddRange(UnityEngine.Object.FindObjectsByType<RocketFX>(FindObjectsInactive.Include, FindObjectsSortMode.None));
    }

    private static Transform FuseParent(Dynamite dynamite)
    {
        var plainSparks = dynamite.sparks;
        var photosensitiveSparks = dynamite.sparksPhotosensitive;
        // A missing setting counts as off.
        var photosensitive = dynamite.setting != null && dynamite.setting.Value == OffOnMode.ON;

        // The photosensitive setting swaps which spark effect is the one actually playing.
        var active = photosensitive ? photosensitiveSparks : plainSparks;
        if (active != null)
        {
            return active;
        }
        var inactive = photosensitive ? plainSparks : photosensitiveSparks;
        // Falls back to the idle spark effect only if it is active in the hierarchy, otherwise to
        // the dynamite's own transform.
        return inactive != null && inactive.gameObject.activeInHierarchy ? inactive : dynamite.transform;
    }

    /// <summary>
    /// A dynamite with no FlareActive entry counts as not burning.
    /// </summary>
    private static bool IsBurning(Dynamite dynamite) =>
        dynamite.HasData(DataEntryKey.FlareActive) && dynamite.GetData<BoolItemData>(DataEntryKey.FlareActive).Value;

    private static void Drive(Component owner, Transform parent, Kind kind, bool on, float intensity)
    {
        // A glow is created only when turning on; an existing one just gets a new target, so
        // switching off fades it out.
        if (!Glows.TryGetValue(owner, out var glow))
        {
            if (!on)
            {
                return;
            }
            glow = new Glow(Objects, parent, kind);
            Glows.Add(owner, glow);
        }
        glow.Target = on ? 1f : 0f;
    }

    private sealed class Kind
    {
        public Kind(Color color, float range, float intensity)
        {
            Color = color;
            Range = range;
            Intensity = intensity;
        }

        public Color Color { get; }
        public float Range { get; }
        public float Intensity { get; }
    }

    private sealed class Glow
    {
        private readonly Light _light;
        private readonly Kind _kind;
        /// <summary>
        /// A random Perlin row per glow keeps separate glows from flickering in step.
        /// </summary>
        private readonly float _seed = UnityEngine.Random.value * 100f;
        private float _strength;

        public float Target { get; set; }

        public Glow(ModObjects objects, Transform parent, Kind kind)
        {
            _kind = kind;

            var holder = objects.Track(new GameObject(LightName));
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = Vector3.zero;

            _light = holder.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = kind.Color;
            _light.range = kind.Range;
            _light.shadows = LightShadows.None;
            _light.intensity = 0f;
        }

        public bool Update(float intensity)
        {
            if (_light == null)
            {
                return false;
            }

            _strength = Mathf.MoveTowards(_strength, Target, FadePerSecond * Time.deltaTime);

            var noise = Mathf.PerlinNoise(Time.time * FlickerSpeed, _seed);
            var flicker = 1f + ((noise - 0.5f) * 2f * FlickerDepth);

            _light.intensity = _kind.Intensity * intensity * _strength * flicker;
            return Target > 0f || _strength > 0f;
        }

        public void Destroy(ModObjects objects)
        {
            if (_light != null)
            {
                objects.Destroy(_light.gameObject);
            }
        }
    }
}
