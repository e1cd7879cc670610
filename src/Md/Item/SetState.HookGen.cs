/*
 * Lets callers hook the instance method SetState of Item, which takes an ItemState and a Character
 * and returns nothing. Target resolves that two-parameter overload on every call. Prefix, Postfix
 * and ILHook forward it and the caller's delegate to the given manager, or to
 * DefaultMonoDetourManager.Instance when none is passed.
 */
namespace Md.Item
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class SetState
    {
        /// <summary>
        /// The state and character reach both hooks by ref in the target's own order; the hooks
        /// differ only in when they run.
        /// </summary>
        public delegate void PostfixSignature(global::Item self, ref global::ItemState setState, ref global::Character character);
        public delegate void PrefixSignature(global::Item self, ref global::ItemState setState, ref global::Character character);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::Item);
            // The parameter types must appear in this order, ItemState then Character; a method
            // declared with them swapped or with extra parameters would not match and the lookup
            // would throw.
            MethodInfo? method = type.GetMethod("SetState", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, [typeof(global::ItemState), typeof(global::Character)], null) ?? throw new MissingMethodException("Item", "SetState");
            return method;
        }
    }
}
