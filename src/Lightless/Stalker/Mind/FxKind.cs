namespace Lightless.Stalker.Mind;

// Sent as an int on code 178; unknown values stop the effects.
internal enum FxKind
{
    Off,
    Fry,
    Fall,
    Puff,
    Singe,
    Fade,
}
