/*
 * Hooks the instance method GetItemName of Item, which takes an ItemInstanceData and returns a
 * string. Target resolves that exact overload each time a hook is requested. Prefix, Postfix and
 * ILHook pass it on with the caller's delegate to a manager, which falls back to the shared
 * default when the argument is null.
 */
namespace Md.Item
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class GetItemName
    {
        /// <summary>
        /// The ItemInstanceData argument reaches both hooks by ref, so a prefix may replace it; the
        /// postfix also gets the string result by ref.
        /// </summary>
        public delegate void PostfixSignature(global::Item self, ref ItemInstanceData data, ref string returnValue);
        public delegate void PrefixSignature(global::Item self, ref ItemInstanceData data);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::Item);
            // Matching is by the single ItemInstanceData parameter type, so a change to the
            // target's parameter list makes this throw MissingMethodException instead of binding
            // to another overload.
            MethodInfo? method = type.GetMethod("GetItemName", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, [typeof(global::ItemInstanceData)], null) ?? throw new MissingMethodException("Item", "GetItemName");
            return method;
        }
    }
}
