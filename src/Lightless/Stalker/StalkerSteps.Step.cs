/*
 * Passes through two string-returning calls on StalkerSteps from a public class.
 */
namespace Lightless.Stalker;

public static class StalkerStepsProbe
{
    public static string Play() => StalkerSteps.Probe();

    public static string Status() => StalkerSteps.Status();
}
