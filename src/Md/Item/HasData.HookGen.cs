/*
 * Hooks the instance method HasData of Item, which takes a DataEntryKey and returns a bool. Each
 * request for a prefix, postfix or IL hook resolves the method through Target. It then registers
 * the caller's delegate with the supplied manager, falling back to the shared default manager when
 * the argument is null.
 */
namespace Md.Item
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class HasData
    {
        /// <summary>
        /// Both hooks get the key by ref; the postfix also receives the bool result by ref, so it
        /// can read or change the answer.
        /// </summary>
        public delegate void PostfixSignature(global::Item self, ref DataEntryKey key, ref bool returnValue);
        public delegate void PrefixSignature(global::Item self, ref DataEntryKey key);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::Item);
            // The overload is chosen by its single DataEntryKey parameter; without a declared
            // method of that shape on Item the lookup throws MissingMethodException.
            MethodInfo? method = type.GetMethod("HasData", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, [typeof(global::DataEntryKey)], null) ?? throw new MissingMethodException("Item", "HasData");
            return method;
        }
    }
}
