/*
 * A two-value enum naming refill kinds; it holds no logic.
 */
namespace Lightless.Refills;

internal enum RefillKind
{
    LampOil,
    Batteries,
}
