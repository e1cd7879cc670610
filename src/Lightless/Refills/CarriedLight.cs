using System;
using Common.Characters;
using Lightless.Loadout;
using Lightless.Lighting;

namespace Lightless.Refills;

/// <summary>How full a light is.</summary>
internal readonly struct FuelLevel
{
    /// <summary>
    /// Fuel may exceed capacity, and Share then clamps to 1. Example: 150 of 600 gives 0.25.
    /// </summary>
    public FuelLevel(float fuel, float capacity)
    {
        Fuel = fuel;
        Capacity = capacity;
    }

    /// <summary>Lit seconds left.</summary>
    public float Fuel { get; }

    /// <summary>Seconds a full light lasts; 0 for one with no fuel at all.</summary>
    public float Capacity { get; }

    /// <summary>How full the light is, 0 (empty) to 1 (full).</summary>
    public float Share => Capacity > 0f ? Math.Min(1f, Math.Max(0f, Fuel / Capacity)) : 1f;

    /// <summary>Full within <see cref="RefillRules.FullTolerance"/>; the refill target is still the capacity.</summary>
    public bool IsFull => Share >= 1f - RefillRules.FullTolerance;
}

/// <summary>A light a player carries, with its kind and how full it is.</summary>
internal readonly struct LightLevel
{
    public LightLevel(LightKind kind, FuelLevel level, bool refillable = true)
    {
        Kind = kind;
        Level = level;
        Refillable = refillable;
    }

    public LightKind Kind { get; }
    public FuelLevel Level { get; }
    public bool Refillable { get; }
}

/// <summary>
/// A light somewhere in the body, equipped or in a backpack, with the fuel it holds.
/// </summary>
internal readonly struct CarriedLight
{
    /// <summary>
    /// Used only to write an equipped light. Backpack lights are written through their instance
    /// data.
    /// </summary>
    readonly Lantern _lantern;

    public CarriedLight(CarriedItem source, LightKind kind, Lantern lantern, FuelLevel level, bool refillable)
    {
        Source = source;
        Kind = kind;
        _lantern = lantern;
        Level = level;
        Refillable = refillable;
    }

    public CarriedItem Source { get; }
    public LightKind Kind { get; }
    public FuelLevel Level { get; }
    public bool Refillable { get; }
    /// <summary>
    /// Drops the source and lantern, leaving the game-free part that the rules work on.
    /// </summary>
    public LightLevel Value => new(Kind, Level, Refillable);
    public bool IsFlashlight => Kind == LightKind.Flashlight;
    public string Name => Source.Item.UIData.itemName;
    public ItemInstanceData? Data => Source.Data;

    /// <summary>Writes the fuel to the equipped light, or to a backpack light's instance data, and reports it.</summary>
    /// <remarks><paramref name="reportNow"/> reports straight away.</remarks>
    public void SetFuel(float fuel, bool reportNow)
    {
        // Level stays the value from the snapshot, so collect again before reading the new fuel.
        if (Source.IsHeld)
        {
            CarriedLights.WriteHeld(_lantern, fuel);

            // Reports with the item's data, which may be null.
            FuelSync.Report(Source.Data, fuel, reportNow);
        }
        else if (Source.Data is { } data)
        {
            // Uses the capacity from the snapshot. A light without a fuel entry gets none here.
            CarriedLights.WriteData(data, fuel, Level.Capacity, create: false);

            FuelSync.Report(data, fuel, reportNow);
        }
    }
}
