using Lightless.Geometry;
using Lightless.Lighting;
using UnityEngine;

namespace Lightless.Dread;

/// <summary>
/// Finds somewhere dark for the shadow creature: ground or climbable wall that the levels' lights,
/// read through <see cref="LitQuery"/>, leave unlit.
/// </summary>
internal static class DarkSpots
{
    // Light on the ground is read a hand's height above it.
    private const float LightProbeLift = 1f;
    private const float BodyHalfHeight = 0.45f;
    private const float BodyRadius = 0.3f;

    /// <summary>Unlit ground near the query's origin and at its level.</summary>
    public static bool TryFind(in SpotQuery query, System.Predicate<Vector3>? accept, out Vector3 point)
    {
        LayerMask mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        // Only the origin's height matters here. A hit more than MaxRise above or below it counts
        // as another level.
        float surfaceY = query.Origin.Y;

        for (int attempt = 0; attempt < query.Attempts; attempt++)
        {
            // Each attempt draws a fresh random probe. If every attempt fails, the method returns
            // false with point set to default.
            Vector3 probe = SpotSampler.ProbeFrom(query, RandomValue).ToUnity();
            if (!Physics.Raycast(probe, Vector3.down, out RaycastHit hit, query.ProbeDepth, mask, QueryTriggerInteraction.Ignore))
                continue;
            if (Mathf.Abs(hit.point.y - surfaceY) > query.MaxRise)
                continue;                                                       // a different level
            // A spot is dark when its area light level is 0.05 or below. Walls and IsLit use the
            // same cutoff.
            if (LitQuery.AreaLightLevel(hit.point + Vector3.up * LightProbeLift) > 0.05f)
                continue;
            // The caller's filter only sees points that are already dark and on the same level.
            if (accept != null && !accept(hit.point))
                continue;

            point = hit.point;
            return true;
        }

        point = default;
        return false;
    }

    /// <summary>
    /// Where a climb can actually be made: a grabbable, unlit wall face in range of the query's
    /// origin, with room for the creature's body.
    /// </summary>
    public static bool TryFindWall(in WallQuery query, System.Predicate<Vector3>? accept, out WallSpot spot)
    {
        LayerMask mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        // Distance is measured from the origin, so InRange bounds how far the wall may be from it.
        Vector3 origin = query.Origin.ToUnity();

        for (int attempt = 0; attempt < query.Attempts; attempt++)
        {
            var (from, to) = WallSampler.CastAround(query, RandomValue);
            if (!TryCastWall(from.ToUnity(), to.ToUnity(), mask, out RaycastHit hit))
                continue;

            float distance = Vector3.Distance(hit.point, origin);
            if (!WallSampler.InRange(query, distance))
                continue;

            var placed = new WallSpot(hit.point.ToNumerics(), hit.normal.ToNumerics());

            Vector3 point = placed.Body.ToUnity();
            Vector3 across = WallSampler.Basis(placed.Normal).V.ToUnity();
            // The capsule lies along the wall's across axis, centred on the body point: 0.9
            // between its ends plus a 0.3 radius. Any terrain inside it means there is no room.
            if (Physics.CheckCapsule(point - across * BodyHalfHeight, point + across * BodyHalfHeight, BodyRadius, mask, QueryTriggerInteraction.Ignore))
                continue;
            // Light is sampled at the body point rather than at the raw hit.
            if (LitQuery.AreaLightLevel(point) > 0.05f)
                continue;
            if (accept != null && !accept(point))
                continue;

            spot = placed;
            return true;
        }

        spot = default;
        return false;
    }

    /// <summary>
    /// One sampled cast, kept only where it meets a grabbable face that no climb modifier covers.
    /// </summary>
    public static bool TryCastWall(Vector3 from, Vector3 to, int mask, out RaycastHit hit)
    {
        if (!Physics.Linecast(from, to, out hit, mask, QueryTriggerInteraction.Ignore))
            return false;
        if (!WallSampler.Grabbable(hit.normal.ToNumerics()))
            return false;
        // A face carrying a ClimbModifierSurface is rejected even when its angle is grabbable.
        return hit.collider.GetComponent<ClimbModifierSurface>() == null;
    }

    /// <summary>Lit by area light, or inside any beam widened by the margin.</summary>
    public static bool IsLit(Vector3 point, float beamMargin = 0f)
        => LitQuery.AreaLightLevel(point) > 0.05f || LitQuery.InAnyBeam(point, beamMargin);

    /// <summary>Nothing in the mask's layers between the two points.</summary>
    public static bool InLineOfSight(Vector3 from, Vector3 to)
    {
        // Characters are left out of the mask, so they never block sight.
        LayerMask mask = HelperFunctions.GetMask(HelperFunctions.LayerType.AllPhysicalExceptCharacter);
        return !Physics.Linecast(from, to, mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>The player's camera — what "being looked at" is measured against — or null before the camera exists.</summary>
    public static Camera? ViewCamera
        => MainCamera.instance != null ? MainCamera.instance.cam : null;

    /// <summary>
    /// Samplers take this as a delegate and draw from Unity's global random state.
    /// </summary>
    private static float RandomValue() => UnityEngine.Random.value;
}
