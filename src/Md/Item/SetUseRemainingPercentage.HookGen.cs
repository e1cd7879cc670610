/*
 * Hooks the instance method SetUseRemainingPercentage of Item, which takes one float. On every
 * hook request Target looks up that overload by reflection. It is then registered with the
 * caller's prefix, postfix or IL manipulator on the supplied manager, or on the shared default
 * manager when the argument is null.
 */
namespace Md.Item
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class SetUseRemainingPercentage
    {
        /// <summary>
        /// The float argument is passed to both hooks by ref, so a prefix can change the value the
        /// body receives.
        /// </summary>
        public delegate void PostfixSignature(global::Item self, ref float percentage);
        public delegate void PrefixSignature(global::Item self, ref float percentage);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::Item);
            // Matching requires exactly one float parameter; an overload taking a double or two
            // arguments would not be selected, and the lookup would throw MissingMethodException.
            MethodInfo? method = type.GetMethod("SetUseRemainingPercentage", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, [typeof(float)], null) ?? throw new MissingMethodException("Item", "SetUseRemainingPercentage");
            return method;
        }
    }
}
