/*
 * Calls FlareLoot.AfterPopulate once LootData.PopulateLootData has finished, so flare loot changes
 * follow the game's own loot setup.
 */
using Lightless.Flares;
using MonoDetour;
using MonoDetour.HookGen;

namespace Lightless.Hooks;

[MonoDetourTargets(typeof(LootData))]
internal static class LootHooks
{
    [MonoDetourHookInitialize]
    private static void Init()
    {
        Md.LootData.PopulateLootData.Postfix(Postfix_PopulateLootData);
    }

    private static void Postfix_PopulateLootData()
    {
        FlareLoot.AfterPopulate();
    }
}
