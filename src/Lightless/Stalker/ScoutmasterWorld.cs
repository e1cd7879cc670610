/*
 * Adapts the Unity game world to IStalkerWorld: each call converts System.Numerics vectors to
 * Unity ones, asks LitQuery, DarkSpots or the physics engine, and converts the answers back. Line
 * and ground checks use the terrain map layer only, so characters neither block a line nor count
 * as floor.
 */
using System;
using System.Globalization;
using Lightless.Dread;
using Lightless.Geometry;
using Lightless.Lighting;
using Lightless.Stalker.Mind;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;

namespace Lightless.Stalker;

internal sealed class ScoutmasterWorld : IStalkerWorld
{
    /// <summary>Height of a character's centre above the ground it stands on.</summary>
    private const float CentreHeight = 1f;

    /// <summary>
    /// Longest downward ray; ground farther than 80 m reads as infinity.
    /// </summary>
    private const float GroundProbe = 80f;

    public float AreaLight(Vector3 at) => LitQuery.AreaLightLevel(Vectors.ToUnity(at));

    public float AreaLightWithout(Vector3 at, CharacterId owner) =>
        LitQuery.AreaLightLevel(Vectors.ToUnity(at), CharacterMap.Find(owner));

    public bool InBeam(Vector3 at) => LitQuery.InAnyBeam(Vectors.ToUnity(at));

    public bool ClearLine(Vector3 from, Vector3 to)
    {
        var hit = HelperFunctions.LineCheck(Vectors.ToUnity(from), Vectors.ToUnity(to), HelperFunctions.LayerType.TerrainMap);
        return hit.transform == null;
    }

    /// <summary>
    /// How far the ground lies below the feet, probing down from the centre; infinity when nothing is in reach. Against
    /// <c>TerrainMap</c> alone, so characters do not count as ground.
    /// </summary>
    public float GroundBelow(Vector3 centre)
    {
        var mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        // The ray starts at the centre, so the centre height is subtracted: a hit 1.4 m down gives
        // 0.4, and a hit closer than 1 m is clamped to 0.
        return Physics.Raycast(Vectors.ToUnity(centre), UnityEngine.Vector3.down, out var hit, GroundProbe, mask, QueryTriggerInteraction.Ignore)
            ? Mathf.Max(0f, hit.distance - CentreHeight)
            : float.PositiveInfinity;
    }

    /// <summary>
    /// The caller's predicate is wrapped so DarkSpots can test Unity points with it; ground is set
    /// from at whether or not a spot was found.
    /// </summary>
    public bool TryFindSpot(in SpotQuery query, Predicate<Vector3> accept, out Vector3 ground)
    {
        var found = DarkSpots.TryFind(in query, point => accept(Vectors.ToNumerics(point)), out var at);
        ground = Vectors.ToNumerics(at);
        return found;
    }

    public bool TryFindWallSpot(in WallQuery query, Predicate<Vector3> accept, out WallSpot spot) =>
        DarkSpots.TryFindWall(in query, point => accept(Vectors.ToNumerics(point)), out spot);

    public string DescribeLight(CharacterId who)
    {
        var character = CharacterMap.Find(who);
        // Unknown IDs yield a fixed text shaped like the normal one. Below, any held Lantern
        // counts, enclosed or not, and invariant culture keeps the decimal point fixed.
        if (character == null) return "holds nothing, lantern lit -, light active -, light level 0.00";

        var item = character.data.currentItem;
        var heldLantern = item != null && item.TryGetComponent<Lantern>(out var lantern) ? lantern : null;
        return string.Format(
            CultureInfo.InvariantCulture,
            "holds {0}, lantern lit {1}, light active {2}, light level {3:0.00}",
            item != null ? item.UIData.itemName : "nothing",
            heldLantern != null ? heldLantern.lit.ToString() : "-",
            heldLantern != null && heldLantern.lanternLight != null ? heldLantern.lanternLight.isActiveAndEnabled.ToString() : "-",
            LitQuery.LightLevel(character));
    }
}
