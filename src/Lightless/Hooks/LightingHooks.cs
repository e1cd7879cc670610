/*
 * Applies NightOverride after both the day-night cycle update and the ambience update, so the
 * override follows the game's own values each time either runs. Only the day-night call receives
 * its manager.
 */
using Lightless.Darkness;
using MonoDetour;
using MonoDetour.HookGen;

namespace Lightless.Hooks;

[MonoDetourTargets(typeof(DayNightManager))]
[MonoDetourTargets(typeof(AmbienceManager))]
internal static class LightingHooks
{
    [MonoDetourHookInitialize]
    private static void Init()
    {
        Md.DayNightManager.UpdateCycle.Postfix(Postfix_UpdateCycle);
        Md.AmbienceManager.Update.Postfix(Postfix_AmbienceUpdate);
    }

    private static void Postfix_UpdateCycle(DayNightManager self)
    {
        NightOverride.ApplyDayNight(self);
    }

    private static void Postfix_AmbienceUpdate(AmbienceManager self)
    {
        NightOverride.ApplyAmbient();
    }
}
