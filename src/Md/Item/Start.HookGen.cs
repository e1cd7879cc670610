/*
 * Gives prefix, postfix and IL hook entry points for the parameterless instance method Start of
 * Item. Target resolves the method each time one of them is called. The caller's delegate and
 * options then go to the given manager, or to DefaultMonoDetourManager.Instance when the manager
 * argument is null.
 */
namespace Md.Item
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class Start
    {
        /// <summary>
        /// Start takes no arguments and returns nothing, so each hook is handed only the Item
        /// instance.
        /// </summary>
        public delegate void PostfixSignature(global::Item self);
        public delegate void PrefixSignature(global::Item self);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::Item);
            // Only a Start declared on Item itself with an empty parameter list matches, whatever
            // its accessibility.
            MethodInfo? method = type.GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("Item", "Start");
            return method;
        }
    }
}
