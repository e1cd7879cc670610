/*
 * Exposes hook entry points for the parameterless instance method FinishCastPrimary of Item. Each
 * entry point calls Target to look up the method anew. It then registers the caller's prefix,
 * postfix or IL manipulator with the given manager, or with DefaultMonoDetourManager.Instance when
 * the manager argument is null.
 */
namespace Md.Item
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class FinishCastPrimary
    {
        /// <summary>
        /// The method has no parameters and no result, so the postfix and prefix signatures are
        /// identical.
        /// </summary>
        public delegate void PostfixSignature(global::Item self);
        public delegate void PrefixSignature(global::Item self);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        /// <summary>
        /// The IL manipulator receives the method body to rewrite rather than running beside it
        /// like the other two hooks.
        /// </summary>
        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::Item);
            // Only a zero-parameter FinishCastPrimary declared directly on Item, public or not,
            // matches.
            MethodInfo? method = type.GetMethod("FinishCastPrimary", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("Item", "FinishCastPrimary");
            return method;
        }
    }
}
