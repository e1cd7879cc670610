using System;
using System.Collections.Generic;
using System.Linq;

using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace Common.Spawning;

// Pure shared math — no game / Unity-engine calls.
internal static class GroundRing
{
    // The smallest radius at which neighbouring items sit `spacing` apart, never below minRadius.
    public static float Radius(int count, float minRadius, float spacing)
    {
        if (count < 2) return minRadius; // A ring of one is this function's minimum: minRadius.
        // Evenly spaced points sit 2·r·sin(π/n) apart, so r = spacing / (2·sin(π/n)). Six items 1
        // m apart give sin(30°) = 0.5 and r = 1 m. Two items give r = spacing / 2.
        double radius = spacing / (2.0 * Math.Sin(Math.PI / count));
        return (float)Math.Max(minRadius, radius);
    }

    public static (float x, float z)[] Offsets(int count, float minRadius, float spacing, float startAngle)
    {
        // Zero or a negative count yields an empty array, never an exception.
        if (count <= 0) return [];
        float radius = Radius(count, minRadius, spacing);
        (float, float)[] offsets = new (float, float)[count];
        for (int i = 0; i < count; i++)
        {
            // Radians, counter-clockwise from startAngle. Item 0 sits exactly at startAngle, and
            // cos maps to x and sin to z.
            double angle = startAngle + (2 * Math.PI * i / count);
            offsets[i] = ((float)(radius * Math.Cos(angle)), (float)(radius * Math.Sin(angle)));
        }

        return offsets;
    }
}

// The spawn step on top of the ring math. Engine-touching.
internal static class GroundSpawn
{
    // How far above a planned floor spot the ground ray starts.
    const float RayHeight = 2f;

    // How far down the ground ray reaches.
    const float RayLength = 6f;

    // Never spawn *inside* the mesh — raycast hits and flat spots alike.
    // The item is kinematic: it holds still where it is placed.
    const float Lift = 0.03f;

    /// <summary>
    /// Returns how far to raise the item so its lowest solid collider sits Lift above ground.
    /// Ground at 10 with the lowest collider at 9.9 gives 10.03 − 9.9 = 0.13. It returns 0 when the
    /// item is already high enough or has no enabled, non-trigger collider.
    /// </summary>
    static float BottomLift(Item item, float ground)
    {
        // The colliders must catch up with the fresh transform before measuring or the lift comes out stale.
        Physics.SyncTransforms();

        float floor = float.PositiveInfinity;
        foreach (Collider collider in item.GetComponentsInChildren<Collider>())
            if (collider.enabled && !collider.isTrigger)
                floor = Mathf.Min(floor, collider.bounds.min.y);

        return float.IsInfinity(floor) ? 0f : Mathf.Max(0f, ground + Lift - floor);
    }

    // One circle of ~minRadius for the whole set, offset at a random angle.
    // spawned[i] is prefabNames[i]'s Item, or null where the spawn failed.
    public static Item?[] Ring(
        ManualLogSource log, string label, Vector3 center,
        IReadOnlyList<string> prefabNames, float minRadius, float spacing)
    {
        // A random start angle keeps repeated rings from always putting the first item in the same
        // direction.
        float startAngle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        (float x, float z)[] offsets = GroundRing.Offsets(prefabNames.Count, minRadius, spacing, startAngle);

        // One slot per prefab name, the same length as offsets, so indices line up. A failed spawn
        // leaves its slot null rather than shifting later items.
        Item?[] spawned = new Item[prefabNames.Count];
        for (int i = 0; i < prefabNames.Count; i++)
            spawned[i] = Place(log, label, prefabNames[i], center, offsets[i].x, offsets[i].z);

        return spawned;
    }

    // Ground-place one already-chosen prefab at an offset from center, kinematic.
    // Returns null when the spawn fails — the caller decides whether that's a reason to spawn again.
    public static Item? Place(
        ManualLogSource log, string label, string prefabName, Vector3 center, float x, float z)
    {
        // The ray starts RayHeight above the planned spot and reaches RayLength down. It only
        // finds ground from 2 m above to 4 m below center.y.
        Vector3 probe = new(center.x + x, center.y + RayHeight, center.z + z);
        bool hit = Physics.Raycast(
            probe, Vector3.down, out RaycastHit ground, RayLength,
            HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap));

        Vector3 position = hit
            ? ground.point + ground.normal * Lift // On the slope, nudged off it.
            : new Vector3(probe.x, center.y + Lift, probe.z); // No ground here: the spot's own height.
        Quaternion rotation = hit
            ? HelperFunctions.GetRandomRotationWithUp(ground.normal)
            : Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        if (!hit) log.LogWarning($"{label}: no ground under {prefabName}'s spot, placed it at the spot's height.");

        GameObject instanceObj = PhotonNetwork.InstantiateItemRoom(prefabName, position, rotation);
        if (instanceObj == null || !instanceObj.TryGetComponent(out Item? item))
        {
            log.LogWarning($"{label}: could not spawn {prefabName}.");
            return null;
        }

        // position.y − Lift recovers the ground height exactly in the fallback case. On a slope it
        // lands slightly below the hit point, because the lift followed the normal.
        position += Vector3.up * BottomLift(item, position.y - Lift); // measured once the item is whole.
        // Final position and rotation are set together with kinematic, after the lift is known.
        item.SetKinematicNetworked(true, position, rotation);

        log.LogInfo($"{label}: spawned {prefabName} at {position} ({Vector3.Distance(center, position):0.0} m out).");
        return item;
    }
}
