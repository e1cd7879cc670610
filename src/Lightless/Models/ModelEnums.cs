namespace Lightless.Models;

/// <summary>The collider a fitted model gets.</summary>
internal enum ColliderShape
{
    Box,
    Capsule,
}

/// <summary>What a fitted model is placed against.</summary>
internal enum FitAnchor
{
    /// <summary>Centred on the source's bounds; the default.</summary>
    Bounds,
    /// <summary>The anchor point put at the source's right-hand grip.</summary>
    RightHand,
}
