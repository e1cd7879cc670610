/*
 * Provides hook registration for the parameterless instance method Start of Lantern. Each entry
 * point resolves the method through Target on every call. It then passes the method and the
 * caller's prefix, postfix or IL manipulator to the supplied manager, falling back to
 * DefaultMonoDetourManager.Instance when that argument is null.
 */
namespace Md.Lantern
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class Start
    {
        /// <summary>
        /// Both hook signatures take only the Lantern instance, matching a target with no arguments
        /// or result.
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
            // Only a parameterless Start declared on Lantern itself is matched; one inherited from
            // a base type is ignored by DeclaredOnly.
            MethodInfo? method = type.GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("Lantern", "Start");
            return method;
        }
    }
}
