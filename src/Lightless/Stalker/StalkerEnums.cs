namespace Lightless.Stalker;

// Dark: lit at most 0.05. OwnLantern: lit only by its own lanterns. Protected: other light reaches it.
internal enum Exposure
{
    Dark,
    OwnLantern,
    Protected,
}

internal enum StalkerEventKind
{
    Grab,
    FearJolt,
    Reprieve,
    Noticed,
    Lunge,
}
