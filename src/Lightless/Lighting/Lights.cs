using System.Collections.Generic;
using Lightless.Items;
using Peak;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Lightless.Stalker;

namespace Lightless.Lighting;

// Light-item checks shared by the lighting code.
internal static class Lights
{
    // Name prefix of the faerie lantern item.
    public const string FaeriePrefabName = "Lantern_Faerie";

    /// <summary>
    /// A lantern whose light is a spot fails this check.
    /// </summary>
    public static bool IsEnclosedLantern(Item item, out Lantern lantern)
    {
        // An enclosed lantern carries a point light and a GloomSafeZone on the item.
        return item.TryGetComponent(out lantern)
            && lantern.lanternLight != null && lantern.lanternLight.type == LightType.Point
            && item.TryGetComponent(out GloomSafeZone _);
    }

    // A prefix match, so a lantern whose name merely contains "Faerie" elsewhere stays on the plain light.
    public static bool IsFaerie(Item item) =>
        item != null && item.name.StartsWith(FaeriePrefabName, System.StringComparison.Ordinal);

    // True once any held reference has been destroyed (Unity == null), so a caller working from a cached
    // list can tell the objects it tended were taken away without waiting out its refresh throttle.
    public static bool AnyDestroyed<T>(List<T> components) where T : UnityEngine.Object
    {
        // Unity's overloaded == reports a destroyed object as null even while the list still holds
        // its reference.
        foreach (var component in components)
        {
            if (component == null)
            {
                return true;
            }
        }
        return false;
    }

    // Destroys every light whose object carries the given name, inactive ones included.
    public static void SweepNamed(string name)
    {
        foreach (var light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Matching by name reaches lights whose references this code no longer holds. Unity
            // carries out the destroy at the end of the frame.
            if (light.gameObject.name == name)
            {
                UnityEngine.Object.Destroy(light.gameObject);
            }
        }
    }

    public static bool IsFlashlight(Item item, out Lantern lantern)
    {
        lantern = null;
        // An out parameter must be set on every path, and the && can skip TryGetComponent.
        return Flashlight.Is(item) && item.TryGetComponent(out lantern);
    }
}
