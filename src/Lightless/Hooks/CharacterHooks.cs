/*
 * Attaches three hooks to Character. After a revive RPC it notifies the starting-light and fear
 * code for the local character only. It also brackets the fixed-step variable update so
 * FearStamina sees the state just before and just after that update.
 */
using Lightless.Fear;
using Lightless.Loadout;
using Lightless.Refills;
using MonoDetour;
using MonoDetour.HookGen;
using UnityEngine;

namespace Lightless.Hooks;

[MonoDetourTargets(typeof(Character))]
internal static class CharacterHooks
{
    [MonoDetourHookInitialize]
    private static void Init()
    {
        Md.Character.RPCA_ReviveAtPosition.Postfix(Postfix_ReviveAtPosition);
        // The prefix and postfix on one method form a pair: BeforeRegen runs before the original
        // body and AfterRegen after it.
        Md.Character.UpdateVariablesFixed.Prefix(Prefix_UpdateVariablesFixed);
        Md.Character.UpdateVariablesFixed.Postfix(Postfix_UpdateVariablesFixed);
    }

    private static void Postfix_ReviveAtPosition(Character self, ref Vector3 position, ref bool applyStatus, ref int statueSegment)
    {
        // Other characters stop here, so both revive handlers act only for this client's own
        // character.
        if (!self.IsLocal) return;
        StartingLight.OnRevived(self);
        Fear.FearDriver.OnRevived(self);
    }

    private static void Prefix_UpdateVariablesFixed(Character self)
    {
        FearStamina.BeforeRegen(self);
    }

    private static void Postfix_UpdateVariablesFixed(Character self)
    {
        FearStamina.AfterRegen(self);
    }
}
