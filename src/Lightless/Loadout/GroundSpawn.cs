using Photon.Pun;
using UnityEngine;

namespace Lightless.Loadout;

/// <summary>
/// Floor spawn of networked items around a point, plus setting a spawned lantern's fuel share.
/// </summary>
internal static class GroundSpawn
{
    /// <summary>From the centre ring height: the floor ray starts 2 m up and reaches 6 m down.</summary>
    private const float RayHeight = 2f;
    private const float RayLength = 6f;

    /// <summary>Above the hit point, so the item clears the floor.</summary>
    private const float Lift = 0.03f;

    /// <summary>
    /// Places every <paramref name="prefabNames"/> name on its own ring spot (<see cref="GroundRing.Offsets"/>),
    /// starting at a random angle; a null name leaves its spot empty.
    /// </summary>
    public static void Ring(string label, Vector3 center, string[] prefabNames, float minRadius, float spacing)
    {
        // Each call turns the whole ring by a random angle.
        float angle = Random.Range(0f, 2.0f * Mathf.PI);
        (float x, float z)[] offsets = GroundRing.Offsets(prefabNames.Length, minRadius, spacing, angle);
        for (int i = 0; i < prefabNames.Length; i++)
        {
            if (prefabNames[i] is {} prefabName)
            {
                // Offsets are computed over every slot, nulls included, so the spacing counts the
                // empty spots too.
                Place(label, prefabName, center, offsets[i].x, offsets[i].z);
            }
        }
    }

    /// <summary>Drop one item at <paramref name="center"/> + (x, z) onto the ground found by a ray, kinematic.</summary>
    /// <remarks>Null when the item could not be spawned.</remarks>
    public static Item Place(string label, string prefabName, Vector3 center, float x, float z)
    {
        // The ray starts 2 m above the centre's height, so it finds ground from 2 m above to 4 m
        // below the centre.
        Vector3 origin = new Vector3(center.x + x, center.y + RayHeight, center.z + z);
        Vector3 position;
        Quaternion rotation;
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, RayLength, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap)))
        {
            position = hit.point + hit.normal * Lift;
            rotation = HelperFunctions.GetRandomRotationWithUp(hit.normal);
        }
        else
        {
            // With no terrain hit, the item sits at the centre's height, not at the ray origin's.
            position = new Vector3(origin.x, center.y + Lift, origin.z);
            rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            Lightless.Plugin.Log.LogWarning($"{label}: no ground under {prefabName}'s spot, placed it at the spot's height.");
        }

        // room-instantiated, so every peer and late joiner gets the item
        var go = PhotonNetwork.InstantiateItemRoom(prefabName, position, rotation, true);
        if (go == null || !go.TryGetComponent<Item>(out Item item))
        {
            Lightless.Plugin.Log.LogWarning($"{label}: could not spawn {prefabName}.");
            return null;
        }

        // lift until the whole collider clears the floor
        position += Vector3.up * BottomLift(item, position.y - Lift);

        // Set kinematic at the final, lifted pose, so peers get the corrected position.
        item.SetKinematicNetworked(true, position, rotation);
        Lightless.Plugin.Log.LogInfo($"{label}: spawned {prefabName} at {position} ({Vector3.Distance(center, position):0.0} m out).");
        return item;
    }

    /// <summary>
    /// How far up to move a spawned item so its lowest solid collider clears <paramref name="ground"/>.
    /// </summary>
    private static float BottomLift(Item item, float ground)
    {
        // collider bounds must reflect the freshly placed transform
        Physics.SyncTransforms();
        // Infinity stands for "no solid collider"; an item with none gets no extra lift.
        float lowest = float.PositiveInfinity;
        foreach (Collider collider in item.GetComponentsInChildren<Collider>())
        {
            if (collider.enabled && !collider.isTrigger)
            {
                lowest = Mathf.Min(lowest, collider.bounds.min.y);
            }
        }

        // With ground 10, Lift 0.03 and the lowest collider at 9.8, the item rises 0.23. The
        // result is never negative, so an item already clear is not lowered.
        return float.IsInfinity(lowest) ? 0f : Mathf.Max(0f, ground + Lift - lowest);
    }

    /// <summary>
    /// Sets a spawned lantern's fuel to <paramref name="share"/> of its starting fuel: a fresh instance data
    /// record with the fuel entry, sent to every peer.
    /// </summary>
    public static void SetFuelShare(Item item, float share)
    {
        // Anything that is not a lantern is left as it is.
        if (!item.TryGetComponent<Lantern>(out Lantern lantern))
        {
            return;
        }

        var data = new ItemInstanceData(System.Guid.NewGuid());
        // The record is registered locally before it is sent.
        ItemInstanceDataHandler.AddInstanceData(data);
        var fuel = data.RegisterEntry(DataEntryKey.Fuel, new FloatItemData());
        fuel.Value = Lightless.Refills.CampfireSupplyRules.SpareFuel(lantern.startingFuel, share);
        // RpcTarget.All also runs the RPC on the sender, so the local copy applies the same data.
        item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, data);
    }
}
