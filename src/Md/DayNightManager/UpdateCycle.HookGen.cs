/*
 * Lets callers attach prefix, postfix or IL hooks to the parameterless instance method UpdateCycle
 * of DayNightManager. Each of the three entry points resolves the method through Target on every
 * call. It then passes the method, the caller's delegate, config and apply flag to the given
 * manager and returns the hook handle that manager creates.
 */
namespace Md.DayNightManager
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class UpdateCycle
    {
        /// <summary>
        /// The target takes no arguments and returns nothing, so both hooks receive only the
        /// instance.
        /// </summary>
        public delegate void PostfixSignature(global::DayNightManager self);
        public delegate void PrefixSignature(global::DayNightManager self);

        /// <summary>
        /// A null manager falls back to the shared DefaultMonoDetourManager.Instance, so hooks made
        /// without one all share it.
        /// </summary>
        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::DayNightManager);
            // DeclaredOnly ignores inherited methods, and Type.EmptyTypes matches only the
            // overload with no parameters; a failed lookup throws rather than returning null.
            MethodInfo? method = type.GetMethod("UpdateCycle", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("DayNightManager", "UpdateCycle");
            return method;
        }
    }
}
