/*
 * Runs after each Lantern.Update and applies the lantern adjustments in a fixed order, from
 * Flashlight.Drive to FuelFlicker.Apply, on top of whatever the original update set.
 */
using Lightless.Items;
using Lightless.Lighting;
using Lightless.Loadout;
using Lightless.Stalker;
using MonoDetour;
using MonoDetour.HookGen;

namespace Lightless.Hooks;

[MonoDetourTargets(typeof(Lantern))]
internal static class LanternHooks
{
    [MonoDetourHookInitialize]
    private static void Init()
    {
        Md.Lantern.Update.Postfix(Postfix_Update);
    }

    private static void Postfix_Update(Lantern self)
    {
        Flashlight.Drive(self);
        FaerieLight.Apply(self);
        LanternReach.Apply(self);
        LanternSnuff.KeepFuel(self);
        FuelFlicker.Apply(self);
    }
}
