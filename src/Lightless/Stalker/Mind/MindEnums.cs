using System;

namespace Lightless.Stalker.Mind;

// IsRunning is any value but None.
internal enum SnuffState
{
    None = 0,
    Warning,
    Out,
    Relighting,
}

[Flags]
internal enum Gait
{
    None = 0,
    Sprint = 1,
    Dismount = 2,
    FollowWall = 4,
    StartClimb = 8,
    Jump = 16,
}

// Names are logged.
internal enum Phase
{
    Hidden = 0,
    Lurk,
    Approach,
    Hold,
    Snuff,
    Frozen,
    Retreat,
    Fade,
    Regroup,
    Drag,
    Fried,
    Falling,
}
