/*
 * Three plain enums naming request kinds, gun states and load states.
 */
namespace Lightless.Flares;

internal enum FlareRequestKind
{
    Shot,
    Load,
    Kit,
}

internal enum GunState
{
    Off,
    Empty,
    Cooling,
    Ready,
}

internal enum LoadState
{
    Off,
    Full,
    Load,
    NoFlare,
}
