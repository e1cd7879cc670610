/*
 * Lets HandJoints veto attaching an item by skipping the original AttachItem, and react after an
 * item is unattached.
 */
using Lightless.Items;
using MonoDetour;
using MonoDetour.HookGen;

namespace Lightless.Hooks;

[MonoDetourTargets(typeof(CharacterItems))]
internal static class CharacterItemsHooks
{
    /// <summary>
    /// A custom delegate is needed because this prefix takes the item by ref and returns a
    /// ReturnFlow that decides whether the original runs.
    /// </summary>
    private delegate MonoDetour.DetourTypes.ReturnFlow AttachPrefix(CharacterItems self, ref Item item);

    [MonoDetourHookInitialize]
    private static void Init()
    {
        DefaultMonoDetourManager.Instance.Hook<MonoDetour.DetourTypes.PrefixDetour>(Md.CharacterItems.AttachItem.Target(), (AttachPrefix)Prefix_AttachItem);
        Md.CharacterItems.UnAttachItem.Postfix(Postfix_UnAttachItem);
    }

    private static MonoDetour.DetourTypes.ReturnFlow Prefix_AttachItem(CharacterItems self, ref Item item)
    {
        // A false from BeforeAttach cancels the attach; true falls through to it.
        if (!HandJoints.BeforeAttach(self, item)) return MonoDetour.DetourTypes.ReturnFlow.SkipOriginal;
        return MonoDetour.DetourTypes.ReturnFlow.None;
    }

    private static void Postfix_UnAttachItem(CharacterItems self)
    {
        HandJoints.AfterUnAttach(self);
    }
}
