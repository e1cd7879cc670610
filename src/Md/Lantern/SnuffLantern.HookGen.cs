/*
 * Lets callers hook the parameterless instance method SnuffLantern of Lantern. Target looks the
 * method up each time a hook is requested. Prefix, Postfix and ILHook forward it with the caller's
 * delegate, config and apply flag to the given manager, or to the shared default manager when none
 * is passed.
 */
namespace Md.Lantern
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class SnuffLantern
    {
        /// <summary>
        /// SnuffLantern has no parameters or return value, so each hook receives only the Lantern.
        /// </summary>
        public delegate void PostfixSignature(global::Lantern self);
        public delegate void PrefixSignature(global::Lantern self);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::Lantern);
            // The lookup accepts public and non-public methods but only a zero-parameter one
            // declared directly on Lantern; otherwise it throws MissingMethodException.
            MethodInfo? method = type.GetMethod("SnuffLantern", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("Lantern", "SnuffLantern");
            return method;
        }
    }
}
