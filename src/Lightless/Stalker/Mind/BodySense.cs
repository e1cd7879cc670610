using System.Numerics;

namespace Lightless.Stalker.Mind;

/// <summary>
/// What the body is doing, and what the mind has decided to do about it.
/// </summary>
internal readonly record struct BodySense(
    Vector3 Center,
    Vector3 Head,
    /// <summary>Camera forward, horizontal.</summary>
    Vector3 Look,
    /// <summary>Warping is an inhibition, not a state. This frame only.</summary>
    bool Warping,
    bool Parked,
    bool Climbing,
    /// <summary>Hooked onto anything, rope or not.</summary>
    bool ClimbingAnything,
    bool Grounded,
    /// <summary>Seconds off a surface.</summary>
    float SinceGrounded,
    /// <summary>Seconds since a climb let go.</summary>
    float SinceClimb,
    bool KickMode,
    /// <summary>Whose hand the body is holding, if anyone.</summary>
    CharacterId? Holding,
    /// <summary>The normal of the wall the body is against.</summary>
    Vector3 ClimbNormal = default);
