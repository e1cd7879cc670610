/*
 * Runs after the campfire's Light_Rpc completes and passes the campfire and its updateSegment flag
 * to CampfireSupplies.
 */
using Lightless.Refills;
using MonoDetour;
using MonoDetour.HookGen;

namespace Lightless.Hooks;

[MonoDetourTargets(typeof(Campfire))]
internal static class CampfireHooks
{
    [MonoDetourHookInitialize]
    private static void Init()
    {
        Md.Campfire.Light_Rpc.Postfix(Postfix_Light_Rpc);
    }

    private static void Postfix_Light_Rpc(Campfire self, ref bool updateSegment, ref float burningFor)
    {
        CampfireSupplies.OnLit(self, updateSegment);
    }
}
