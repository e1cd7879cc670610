/*
 * Wraps the parameterless instance method Center of Item so that prefix, postfix or IL hooks can
 * be attached to it. Target finds the method by reflection on every call. Prefix, Postfix and
 * ILHook hand that method and the caller's delegate to the supplied manager, or to the shared
 * default manager when none is given.
 */
namespace Md.Item
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;
    using UnityEngine;

    internal static class Center
    {
        /// <summary>
        /// Center returns a Vector3, which the postfix gets by ref so it can read or assign the
        /// result; the prefix sees only the instance.
        /// </summary>
        public delegate void PostfixSignature(global::Item self, ref Vector3 returnValue);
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
            // The lookup fails with MissingMethodException if Item no longer declares a
            // parameterless Center itself, since inherited methods are excluded.
            MethodInfo? method = type.GetMethod("Center", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("Item", "Center");
            return method;
        }
    }
}
