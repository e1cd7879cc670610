/*
 * Groups fear timing, tier thresholds and panic settings into one immutable value with value
 * equality.
 */
using BepInEx.Configuration;

namespace Lightless.Fear;

internal readonly record struct FearTuning(
    float SecondsToMax,
    float SecondsToClear,
    float UneasyAt,
    float AfraidAt,
    float PanicCooldown,
    float PanicFallback,
    bool PanicEnabled
);
