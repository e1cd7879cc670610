/*
 * Provides prefix, postfix and IL hook registration for the parameterless instance method GetName
 * of Item, which returns a string. Target looks the method up by reflection on each call. The hook
 * methods then give it to the caller's manager, or to DefaultMonoDetourManager.Instance by
 * default, and return the resulting hook.
 */
namespace Md.Item
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class GetName
    {
        /// <summary>
        /// The string result is passed by ref, so the postfix can inspect or overwrite what GetName
        /// returns.
        /// </summary>
        public delegate void PostfixSignature(global::Item self, ref string returnValue);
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
            // Type.EmptyTypes restricts the match to the overload with no parameters, and
            // DeclaredOnly keeps inherited members out.
            MethodInfo? method = type.GetMethod("GetName", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("Item", "GetName");
            return method;
        }
    }
}
