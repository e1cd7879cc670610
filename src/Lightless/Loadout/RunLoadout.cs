using System;
using System.Collections.Generic;

namespace Lightless.Loadout;

/// <summary>
/// The departure pick, kept for the rest of the run: the light in hand first, otherwise the first
/// light among the pockets in the order they were reported.
///
/// A <see cref="LightChoice.Random"/> with no light picked at departure is decided later by
/// <see cref="Resolve"/>. The draw is remembered, so later lives in the same run get the same kind.
///
/// Whether the Flare Gun was carried at departure is kept here too.
/// The type is Unity-free so the choosing rules are unit-testable; the reading of the carried items
/// lives on <see cref="Lightless.Loadout.LightPick"/>.
/// </summary>
internal sealed class RunLoadout
{
    public LightKind? Pick { get; private set; }
    public bool FlareGun { get; private set; }
    private LightKind? _rolled;

    /// <remarks>
    /// A light in hand wins over any light in the pockets.
    /// </remarks>
    public static LightKind? PickFrom(LightKind? hand, IEnumerable<LightKind?> pockets)
    {
        if (hand is { } inHand)
        {
            return inHand;
        }
        // Null entries are non-lights and are skipped, so the first real light in order wins.
        foreach (var next in pockets)
        {
            if (next is { } inPocket)
            {
                return inPocket;
            }
        }
        return null;
    }

    public void Begin(LightKind? pick, bool flareGun = false)
    {
        Pick = pick;
        FlareGun = flareGun;
        // A new departure drops the previous draw.
        _rolled = null;
    }

    /// <summary>
    /// Also clears the Flare Gun flag.
    /// </summary>
    public void Clear() => Begin(null);

    /// <summary>
    /// The run's light: what departure picked, else the setting, else a draw between the kinds
    /// that are registered this boot. <paramref name="roll"/> returns an index in [0, count).
    /// </summary>
    /// <remarks>The draw is passed in so the rules can be tested without Unity.</remarks>
    public LightKind Resolve(LightChoice fallback, bool flashlightAvailable, Func<int, int> roll, out bool rolledNow)
    {
        rolledNow = false;
        if (Pick is { } decided)
        {
            return decided;
        }
        // A fixed setting returns before any draw, and nothing is stored.
        switch (fallback)
        {
            case LightChoice.Lantern:
                return LightKind.Lantern;
            case LightChoice.Flashlight:
                return LightKind.Flashlight;
        }
        // A stored draw is reused even if the Flashlight's registration changed since.
        if (_rolled is { } done)
        {
            return done;
        }

        int count = flashlightAvailable ? 2 : 1;
        // Clamped into range: a roll of 5 with count 2 gives 1, and -3 gives 0.
        int index = Math.Min(Math.Max(roll(count), 0), count - 1);
        // Index 0 is the Lantern, so it is the only result when the Flashlight is unavailable.
        _rolled = index == 1 ? LightKind.Flashlight : LightKind.Lantern;
        rolledNow = true;
        return _rolled.Value;
    }
}
