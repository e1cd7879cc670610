/*
 * Exposes prefix, postfix and IL hook entry points for the parameterless instance method Update of
 * Lantern. Target finds the method by reflection each time a hook is made. The hook methods then
 * register the caller's delegate with the given manager, or with the shared default manager when
 * none is supplied.
 */
namespace Md.Lantern
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class Update
    {
        /// <summary>
        /// Update takes nothing and returns nothing, so each hook gets only the Lantern instance.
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
            // A missing or inherited-only Update on Lantern makes this throw
            // MissingMethodException when any hook is requested.
            MethodInfo? method = type.GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("Lantern", "Update");
            return method;
        }
    }
}
