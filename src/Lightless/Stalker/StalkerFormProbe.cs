/*
 * Exposes StalkerForm's status string publicly by passing the call straight through.
 */
namespace Lightless.Stalker;

public static class StalkerFormProbe
{
    public static string Status() => StalkerForm.Status();
}
