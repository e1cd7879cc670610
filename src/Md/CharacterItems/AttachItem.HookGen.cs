/*
 * Lets callers hook CharacterItems.AttachItem through MonoDetour. Target finds the method by
 * reflection. Prefix, Postfix and ILHook each look it up again and register the caller's delegate
 * or IL manipulator on the supplied manager, or on the shared default manager when none is
 * supplied. Hook delegates take the CharacterItems instance and the item argument.
 */
namespace Md.CharacterItems
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class AttachItem
    {
        /// <summary>
        /// The item reaches both hooks by ref, so a prefix can swap the item being attached.
        /// </summary>
        public delegate void PostfixSignature(global::CharacterItems self, ref global::Item item);
        public delegate void PrefixSignature(global::CharacterItems self, ref global::Item item);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::CharacterItems);
            // Only an AttachItem declared on CharacterItems with a single Item parameter matches.
            // Another overload or an inherited method leads to MissingMethodException whenever a
            // hook is created.
            MethodInfo? method = type.GetMethod("AttachItem", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, [typeof(global::Item)], null) ?? throw new MissingMethodException("CharacterItems", "AttachItem");
            return method;
        }
    }
}
