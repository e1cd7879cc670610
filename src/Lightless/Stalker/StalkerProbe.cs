using Lightless.Stalker.Mind;
using UnityEngine;

namespace Lightless.Stalker;

/// <summary>
/// Dev hooks for tuning on the island: each method is one console command.
/// Nothing calls these in normal play.
/// </summary>
public static class StalkerProbe
{
    /// <summary>Where it stands and what it is doing right now.</summary>
    public static string Status() => StalkerBrain.Status();

    /// <summary>Orders it to appear near the local player.</summary>
    public static string Summon() => StalkerBrain.Summon();

    /// <summary>Snuffs the local lantern the way the stalker does, for the configured time.</summary>
    public static string Snuff() => StalkerBrain.SnuffLocal();

    /// <summary>Orders it to fry the local player.</summary>
    public static string Fry() => StalkerBrain.FryNow();

    /// <summary>The face-in-the-camera scare. Debug only.</summary>
    public static string Scare() => StalkerJumpScare.Test();

    /// <summary>
    /// Playtest only: give the items that make the game findable.
    /// See <see cref="StalkerPrep"/>.
    /// </summary>
    public static string Prep() => StalkerPrep.Apply();

    /// <summary>Takes back what <see cref="Prep"/> gave.</summary>
    public static string Unprep() => StalkerPrep.Undo();

    /// <summary>What <see cref="Prep"/> changed and what it left alone.</summary>
    public static string PrepState() => StalkerPrep.Describe();

    /// <summary>The item <see cref="Prep"/> hands out, for the chat log.</summary>
    public static string PrepItem() => StalkerPrep.FlashlightName;

    /// <summary>Whether the given spot counts as dark now.</summary>
    public static bool DarkAt(Vector3 at) => !Dread.DarkSpots.IsLit(at);
}
