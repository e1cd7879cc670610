using Lightless.Loadout;

namespace Lightless.Refills;

/// <summary>One pick's worth of light: a <see cref="LightKind"/> and its share.</summary>
internal readonly struct LightShare
{
    /// <summary>
    /// Share is stored as given; no range is checked here.
    /// </summary>
    public LightShare(LightKind kind, float share)
    {
        Kind = kind;
        Share = share;
    }

    public LightKind Kind { get; }
    public float Share { get; }
}
