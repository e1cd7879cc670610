/*
 * After the GUI refreshes its item prompts, the refill code and then the flare-gun code adjust
 * them on top of the game's own update.
 */
using Lightless.Flares;
using Lightless.Refills;
using MonoDetour;
using MonoDetour.HookGen;

namespace Lightless.Hooks;

[MonoDetourTargets(typeof(GUIManager))]
internal static class GUIManagerHooks
{
    [MonoDetourHookInitialize]
    private static void Init()
    {
        Md.GUIManager.UpdateItemPrompts.Postfix(Postfix_UpdateItemPrompts);
    }

    private static void Postfix_UpdateItemPrompts(GUIManager self)
    {
        RefillUse.AfterItemPromptsUpdated(self);
        FlareGunUse.AfterItemPromptsUpdated(self);
    }
}
