/*
 * Hooks the check-in kiosk's island-load RPC with a prefix, so the light loadout is captured
 * before the original load method body runs.
 */
using Lightless.Loadout;
using MonoDetour;
using MonoDetour.HookGen;

namespace Lightless.Hooks;

[MonoDetourTargets(typeof(AirportCheckInKiosk))]
internal static class AirportHooks
{
    [MonoDetourHookInitialize]
    private static void Init()
    {
        Md.AirportCheckInKiosk.BeginIslandLoadRPC.Prefix(Prefix_BeginIslandLoadRPC);
    }

    private static void Prefix_BeginIslandLoadRPC(AirportCheckInKiosk self, ref string sceneName, ref int ascent, ref byte[] serializedRunSettings)
    {
        LightPick.CaptureAtDeparture();
    }
}
