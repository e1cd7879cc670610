namespace Lightless.Dread;

// Opening is the phase before the first Step.
internal enum EyePhase
{
    Opening = 0,
    Watching,
    Blinking,
    Closing,
    Gone,
}

// None is the default Reason.
internal enum EyeVanish
{
    None = 0,
    FearFaded,
    Lit,
    Approached,
    StaredAt,
    Expired,
    Dismissed,
    Lost,
}

// The order of DreadSchedule.Kinds. Breath also covers the whispers.
internal enum DreadSoundKind
{
    Footsteps,
    Pebbles,
    Breath,
    Moan,
    StalkerSteps,
}
