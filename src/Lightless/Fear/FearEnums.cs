namespace Lightless.Fear;

// Ascending: tiers are compared with < and >.
internal enum FearTier
{
    Calm = 0,
    Uneasy,
    Afraid,
    Terrified,
}

// A config entry, stored by member name.
internal enum PanicReaction
{
    None,
    Drop,
    Stumble,
    Both,
}
