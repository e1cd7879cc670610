/*
 * A control-flow prefix on FinishCastPrimary lets refill use and then flare-gun use claim a
 * finished cast and skip the original. A postfix on SetState passes each new state to ItemModels.
 */
using Lightless.Flares;
using Lightless.Items;
using Lightless.Refills;
using MonoDetour;
using MonoDetour.HookGen;

namespace Lightless.Hooks;

[MonoDetourTargets(typeof(Item))]
internal static class ItemHooks
{
    /// <summary>
    /// A custom delegate lets the prefix return a ReturnFlow instead of void.
    /// </summary>
    private delegate MonoDetour.DetourTypes.ReturnFlow ControlFlowPrefix(Item self);

    [MonoDetourHookInitialize]
    private static void Init()
    {
        DefaultMonoDetourManager.Instance.Hook<MonoDetour.DetourTypes.PrefixDetour>(Md.Item.FinishCastPrimary.Target(), (ControlFlowPrefix)Prefix_FinishCastPrimary);
        Md.Item.SetState.Postfix(Postfix_SetState);
    }

    // A control-flow prefix: either use earns its own exit, and every other item falls through to the vanilla body.
    private static MonoDetour.DetourTypes.ReturnFlow Prefix_FinishCastPrimary(Item self)
    {
        // Order matters: when refill use claims the cast, FlareGunUse is never asked.
        if (!RefillUse.OnCastFinished(self)) return MonoDetour.DetourTypes.ReturnFlow.SkipOriginal;
        if (!FlareGunUse.OnCastFinished(self)) return MonoDetour.DetourTypes.ReturnFlow.SkipOriginal;
        return MonoDetour.DetourTypes.ReturnFlow.None;
    }

    private static void Postfix_SetState(Item self, ref ItemState setState, ref Character character)
    {
        ItemModels.AfterStateChanged(self, setState);
    }
}
