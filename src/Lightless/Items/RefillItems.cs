/*
 * Holds the two refill definitions and passes Register, Tick and Release to each of them in array
 * order.
 */
using PEAKLib.Items;
using UnityEngine;

namespace Lightless.Items;

internal static class RefillItems
{
    /// <summary>
    /// The third argument is the vanilla prefab to clone: Heat Pack for batteries, Sports Drink for
    /// lamp oil.
    /// </summary>
    public static readonly RefillItem Batteries = new(
        "Batteries",
        "Batteries",
        "Heat Pack",
        new Color(0.45f, 0.95f, 0.40f),
        forFlashlight: true,
        "refill flashlight",
        "no flashlight to refill",
        settings => settings.BatteriesRarity);

    public static readonly RefillItem LampOil = new(
        "LampOil",
        "Lamp Oil",
        "Sports Drink",
        new Color(1f, 0.62f, 0.18f),
        forFlashlight: false,
        "refill lantern",
        "no lantern to refill",
        settings => settings.LampOilRarity);

    public static readonly RefillItem[] All = [Batteries, LampOil];

    public static void Register()
    {
        foreach (RefillItem item in All) item.Register();
    }

    public static void Tick()
    {
        foreach (RefillItem item in All) item.Tick();
    }

    public static void Release()
    {
        foreach (RefillItem item in All) item.Release();
    }

    /// <summary>
    /// Returns the first refill whose clone matches, or null for any other item and before
    /// registration.
    /// </summary>
    public static RefillItem Find(Item item)
    {
        foreach (RefillItem refill in All)
        {
            if (refill.Is(item)) return refill;
        }

        return null;
    }
}
