using UnityEngine;

namespace Lightless.Refills;

/// <summary>Lit campfires, for the recharge and supply modes to ask about.</summary>
internal static class Campfires
{
    /// <summary>Any lit island campfire with this point in its morale radius?</summary>
    public static bool NearLit(Vector3 position)
    {
        foreach (var campfire in Campfire.ALL_CAMPFIRES)
        {
            // A campfire with no morale radius never counts, even when lit. CampfireSupplies
            // treats such a campfire as not an island campfire.
            if (campfire != null && campfire.Lit
                && campfire.moraleBoostRadius > 0f
                && Vector3.Distance(position, campfire.transform.position) <= campfire.moraleBoostRadius)
            {
                return true;
            }
        }

        return false;
    }
}
