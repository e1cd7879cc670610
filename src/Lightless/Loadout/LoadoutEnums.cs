namespace Lightless.Loadout;

// Lantern is an enclosed lantern with a fuel tank; Flashlight the battery light.
internal enum LightKind
{
    Lantern,
    Flashlight,
}

// A config entry, stored by member name.
internal enum LightChoice
{
    Random,
    Lantern,
    Flashlight,
}

// Only Give and Swap allow the hold.
internal enum StandVerdict
{
    Give,
    Swap,
    AlreadyCarried,
    HandsFull,
}

internal enum StandOfferKind
{
    Lantern,
    Flashlight,
    FlareGun,
}
