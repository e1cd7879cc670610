/*
 * Hooks the static method TryGetItemFromCollider of Item, which takes a Collider and a
 * by-reference Item and returns a bool. Target resolves that overload on every request. Prefix,
 * Postfix and ILHook pass it and the caller's delegate to the supplied manager, defaulting to the
 * shared manager when none is given.
 */
namespace Md.Item
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;
    using UnityEngine;

    internal static class TryGetItemFromCollider
    {
        /// <summary>
        /// The target is static, so neither hook has a self argument; collider and result arrive by
        /// ref, and the postfix also gets the bool result by ref.
        /// </summary>
        public delegate void PostfixSignature(ref Collider collider, ref global::Item result, ref bool returnValue);
        public delegate void PrefixSignature(ref Collider collider, ref global::Item result);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::Item);
            // Static takes the place of Instance here, and MakeByRefType makes the second
            // parameter match a by-reference Item such as an out parameter; a plain Item type
            // would not match.
            MethodInfo? method = type.GetMethod("TryGetItemFromCollider", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly, null, [typeof(global::UnityEngine.Collider), typeof(global::Item).MakeByRefType()], null) ?? throw new MissingMethodException("Item", "TryGetItemFromCollider");
            return method;
        }
    }
}
