/*
 * Postfixes Start on both StatusEmitter and AOE and hands each instance to HazardGlow.Notice, so a
 * hazard is noticed after its own setup has run.
 */
using Lightless.Hazards;
using MonoDetour;
using MonoDetour.HookGen;

namespace Lightless.Hooks;

[MonoDetourTargets(typeof(StatusEmitter))]
[MonoDetourTargets(typeof(AOE))]
internal static class HazardHooks
{
    [MonoDetourHookInitialize]
    private static void Init()
    {
        Md.StatusEmitter.Start.Postfix(Postfix_EmitterStart);
        Md.AOE.Start.Postfix(Postfix_AoeStart);
    }

    private static void Postfix_EmitterStart(StatusEmitter self)
    {
        HazardGlow.Notice(self);
    }

    private static void Postfix_AoeStart(AOE self)
    {
        HazardGlow.Notice(self);
    }
}
