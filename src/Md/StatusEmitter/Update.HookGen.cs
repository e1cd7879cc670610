/*
 * Lets callers hook the parameterless instance method Update of StatusEmitter. Each of Prefix,
 * Postfix and ILHook resolves the method through Target on every call. It then hands the method
 * and the caller's delegate, config and apply flag to the supplied manager, or to
 * DefaultMonoDetourManager.Instance when the argument is null.
 */
namespace Md.StatusEmitter
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class Update
    {
        /// <summary>
        /// The target has no parameters and no result, so both hooks receive only the StatusEmitter
        /// instance.
        /// </summary>
        public delegate void PostfixSignature(global::StatusEmitter self);
        public delegate void PrefixSignature(global::StatusEmitter self);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::StatusEmitter);
            // Only an Update declared on StatusEmitter itself with no parameters matches, public
            // or not; if none exists the lookup throws MissingMethodException.
            MethodInfo? method = type.GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("StatusEmitter", "Update");
            return method;
        }
    }
}
