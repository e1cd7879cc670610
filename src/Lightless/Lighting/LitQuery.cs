using System.Collections.Generic;
using Lightless.Stalker;
using Peak;
using UnityEngine;

namespace Lightless.Lighting;

// What light reaches a character's position: lit lanterns, stowed lanterns, flares, lit fires and
// flashlight beams. Holding a lit flashlight counts as fully lit.
internal static class LitQuery
{
    // How often the loose-lantern cache re-finds the scene's items.
    private const float RefreshInterval = 0.5f;

    // A line of light steps past up to this many characters in its way; a point this close counts as
    // reached, and each step lands just past the body it hit.
    private const int ClearHops = 4;
    /// <summary>
    /// 4e-4 square metres is 2 cm, the same as StepOverMetres.
    /// </summary>
    private const float ArrivedSqrMetres = 4e-4f;
    private const float StepOverMetres = 0.02f;

    private static readonly List<Lantern> Lanterns = new();
    private static readonly List<Light> LightScratch = new();
    /// <summary>
    /// Cleared whenever the frame number changes, so each character's level is worked out at most
    /// once per frame.
    /// </summary>
    private static readonly Dictionary<Character, float> Levels = new();

    /// <summary>
    /// -1 matches no frame, so the first call always starts a fresh cache.
    /// </summary>
    private static int _levelFrame = -1;
    private static float _nextRefresh;
    /// <summary>
    /// -1 never equals a real item count, so the first Tick after a Restore always refreshes.
    /// </summary>
    private static int _itemCount = -1;

    public static void Tick()
    {
        // An item appearing or vanishing refreshes at once; the clock catches everything else.
        if (Time.unscaledTime < _nextRefresh && Item.ALL_ITEMS.Count == _itemCount)
        {
            return;
        }
        _nextRefresh = Time.unscaledTime + RefreshInterval;
        _itemCount = Item.ALL_ITEMS.Count;
        Lanterns.Clear();
        foreach (var item in Item.ALL_ITEMS)
        {
            if (item != null && item.TryGetComponent(out Lantern lantern))
            {
                Lanterns.Add(lantern);
            }
        }
    }

    public static void Restore()
    {
        Lanterns.Clear();
        LightScratch.Clear();
        Levels.Clear();
        _levelFrame = -1;
        _nextRefresh = 0f;
        _itemCount = -1;
    }

    // Read-only view of the cached lanterns; it can hold items destroyed since the last refresh.
    public static IReadOnlyList<Lantern> AllLightItems => Lanterns;

    // Cached per character for the current frame.
    public static float LightLevel(Character character)
    {
        if (Time.frameCount != _levelFrame)
        {
            _levelFrame = Time.frameCount;
            Levels.Clear();
        }
        if (Levels.TryGetValue(character, out var cached))
        {
            return cached;
        }

        // Holding a lit beam counts as fully lit; otherwise the area light, topped up by any beam.
        var level = HoldsLitBeam(character) ? 1f : AreaLightLevel(character.Center);
        // Beams are checked only when the area light is below full, which skips their linecasts.
        if (level < 1f)
        {
            level = Mathf.Max(level, BeamLevel(character.Center));
        }
        Levels[character] = level;
        return level;
    }

    // The light at a character with the lanterns they carry left out of the area light; holding a lit
    // beam still counts as fully lit.
    public static float LevelWithoutOwnLanterns(Character character)
    {
        if (HoldsLitBeam(character))
        {
            return 1f;
        }
        var area = AreaLightLevel(character.Center, character);
        if (area >= 1f)
        {
            return area;
        }
        return Mathf.Max(area, BeamLevel(character.Center));
    }

    // Light from lanterns' point lights, stowed lanterns, flares and lit fires, each faded on its own
    // radius; the brightest wins. Lanterns carried by `without`, or by a snuffed carrier, are skipped.
    public static float AreaLightLevel(Vector3 point, Character without = null)
    {
        var maxLight = 0f;
        foreach (var lantern in Lanterns)
        {
            // Spot lanterns are left out here because ScanBeams handles them.
            if (IsLit(lantern) && lantern.lanternLight.type == LightType.Point && !Skipped(lantern, without))
            {
                maxLight = Mathf.Max(maxLight, Falloff(point, lantern.lanternLight.transform.position,
                    lantern.lanternLight.range));
            }
        }
        // Stowed lanterns count unless their owner is left out or snuffed.
        foreach (var hip in StowedLanterns.Sources)
        {
            var owner = hip.Owner;
            // A source with no owner always counts.
            if (owner != null && (owner == without || LanternSnuff.IsOut(owner)))
            {
                continue;
            }
            maxLight = Mathf.Max(maxLight, Falloff(point, hip.Position, hip.Range));
        }
        foreach (var light in FlareLight.Shining)
        {
            if (light != null && light.isActiveAndEnabled)
            {
                maxLight = Mathf.Max(maxLight, Falloff(point, light.transform.position, light.range));
            }
        }
        // Lit fires that are not lanterns reach as far as their glow.
        foreach (var zone in GloomSafeZone.ALL_GLOOM_SAFE_ZONES)
        {
            // Lanterns also carry a GloomSafeZone and are already counted above. Skipping them
            // here keeps a lantern from counting twice.
            if (zone != null && zone.isLit && !zone.TryGetComponent(out Lantern _))
            {
                maxLight = Mathf.Max(maxLight, Falloff(point, zone.transform.position, FireGlow.Reach(zone)));
            }
        }
        return maxLight;
    }

    // The brightest beam at the point, faded along its range.
    public static float BeamLevel(Vector3 point) => ScanBeams(point, 0f, faded: true);

    // Whether any beam reaches the point at all, with an optional widening of the cone.
    public static bool InAnyBeam(Vector3 point, float coneMargin = 0f) =>
        ScanBeams(point, coneMargin, faded: false) > 0f;

    // Every lit spot lantern's lights: its own spot and any spot lights beneath it. Each must be shining,
    // hold the point in its cone and have a clear line from the light or the lantern's item to the point.
    // Faded, the lantern's own spot fades over the flashlight range from the item and any other light over
    // its own range; unfaded every hit counts full.
    private static float ScanBeams(Vector3 point, float coneMargin, bool faded)
    {
        var best = 0f;
        // The flashlight range setting applies only to a lantern's own spot; other lights use
        // their own range.
        var far = Plugin.Settings.FlashlightRange.Value;
        foreach (var lantern in Lanterns)
        {
            if (!IsLit(lantern) || lantern.item == null || lantern.lanternLight.type != LightType.Spot)
            {
                continue;
            }
            var tip = lantern.item.transform.position;
            // The results include the light on the object itself, so the lantern's own spot is
            // among them.
            lantern.lanternLight.GetComponentsInChildren(includeInactive: false, LightScratch);
            foreach (var spot in LightScratch)
            {
                if (!Shines(spot) || !InCone(spot, point, coneMargin))
                {
                    continue;
                }
                var level = 1f;
                if (faded && spot == lantern.lanternLight)
                {
                    // The spot stops at its own tip: behind it nothing lights, whatever the distance.
                    if (Vector3.Dot(point - tip, spot.transform.forward) < 0f)
                    {
                        continue;
                    }
                    level = LightFalloff.Beam(Vector3.Distance(point, tip), far);
                }
                else if (faded)
                {
                    level = LightFalloff.Area(Vector3.Distance(point, spot.transform.position), spot.range);
                }
                // This runs before the linecasts, since only a brighter hit can change the result.
                if (level <= best)
                {
                    continue;
                }
                // A clear line from either the light or the item is enough, so a light set inside
                // the item's model still counts.
                if (!Clear(spot.transform.position, point) && !Clear(tip, point))
                {
                    continue;
                }
                best = level;
                if (best >= 1f)
                {
                    break;
                }
            }
            // A break at full leaves only the inner loop, so the list is always emptied here and
            // holds no references between calls.
            LightScratch.Clear();
            if (best >= 1f)
            {
                break;
            }
        }
        return best;
    }

    private static bool Shines(Light light) =>
        light.isActiveAndEnabled && light.type == LightType.Spot && light.intensity > 0f;

    // Unity's spot cone: within the light's range and inside its angle out from its forward axis.
    private static bool InCone(Light light, Vector3 point, float margin)
    {
        var toPoint = point - light.transform.position;
        return toPoint.sqrMagnitude <= light.range * light.range
            && Vector3.Angle(light.transform.forward, toPoint) <= light.spotAngle * 0.5f + margin;
    }

    // Anything that is not a character between a light source and a point cuts the light; characters in
    // the way are stepped past.
    private static bool Clear(Vector3 from, Vector3 to)
    {
        var mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        for (var hop = 0; hop < ClearHops; hop++)
        {
            if (!Physics.Linecast(from, to, out var hit, mask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            // Any collider that is not part of a character blocks the light.
            if (hit.collider.GetComponentInParent<Character>() == null)
            {
                return false;
            }
            var remaining = to - hit.point;
            if (remaining.sqrMagnitude < ArrivedSqrMetres)
            {
                return true;
            }
            // Stepping 2 cm past the hit keeps the next linecast from striking the same surface
            // again.
            from = hit.point + (remaining.normalized * StepOverMetres);
        }
        // More than ClearHops characters in the line counts as blocked.
        return false;
    }

    private static bool HoldsLitBeam(Character character)
    {
        var item = character.data.currentItem;
        return item != null && item.TryGetComponent(out Lantern lantern)
            && IsLit(lantern) && lantern.lanternLight.type == LightType.Spot;
    }

    private static bool Skipped(Lantern lantern, Character without)
    {
        // With nobody left out and no lantern snuffed, nothing can be skipped, so the carrier
        // lookup is avoided.
        if (without == null && !LanternSnuff.Any)
        {
            return false;
        }
        var holder = LanternSnuff.Carrier(lantern);
        return holder != null && (holder == without || LanternSnuff.IsOut(holder));
    }

    // Lit, with its light still active in the scene.
    private static bool IsLit(Lantern lantern) =>
        lantern != null && lantern.lit && lantern.lanternLight != null && lantern.lanternLight.isActiveAndEnabled;
    
    // Full near the source, fading linearly to nothing at the radius.
    private static float Falloff(Vector3 point, Vector3 source, float radius) =>
        LightFalloff.Area(Vector3.Distance(point, source), radius);
}
