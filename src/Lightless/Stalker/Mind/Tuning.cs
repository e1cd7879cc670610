/*
 * Holds a fixed set of tuning numbers as one immutable value; the first eighteen must be passed
 * in, the last nine take the defaults given here.
 */
namespace Lightless.Stalker.Mind;

/// <summary>
/// The defaults apply only through this constructor: default(Tuning) leaves every field zero or
/// false, so Attempts is 0 and HuntOnWalls is false.
/// </summary>
internal readonly record struct Tuning(
    float LitEncounterRate,
    float GrabChanceAtNoHunt,
    float SnuffWarnSeconds,
    float SnuffSeconds,
    float SnuffCooldown,
    float BeamSecondsToRetreat,
    float CloseCallFear,
    float NoticeFear,
    float NoticeFearOthers,
    float GrabInjury,
    float FryDistance,
    float FrySeconds,
    float FryMaxSeconds,
    float HerdDistance,
    float CliffDropMetres,
    float CliffReprieveGapScale,
    float EncounterInterval,
    float HuntedEncounterInterval,
    bool  HuntOnWalls = true,
    float LurkClimbSpeed = 0.3f,
    float ClimbSpeed = 1.15f,
    float EncounterCooldown = 0f,
    int   Attempts = 2,
    float RegroupMinSeconds = 15f,
    float RegroupMaxSeconds = 30f,
    float AppearMinDistance = 20f,
    float AppearMaxDistance = 30f
);
