using System;

namespace Common.Characters
{
    // Which of a character's places to list. Carried leaves the backpack out.
    [Flags]
    internal enum SlotScope
    {
        None = 0,
        Pockets = 1,
        HandOnly = 2,
        Backpack = 4,
        Carried = Pockets | HandOnly,
        All = Carried | Backpack,
    }

    // The kind of slot a carried item sits in.
    internal enum SlotKind
    {
        Other,
        Pocket,
        HandOnly,
        Backpack,
    }
}
