/*
 * Lets callers hook Character.RPCA_ReviveAtPosition through MonoDetour. Target finds the method by
 * reflection. Prefix, Postfix and ILHook each call Target again and register the caller's delegate
 * or IL manipulator on the passed manager, or on the shared default manager when none is passed.
 * Prefix and postfix delegates get the Character instance first, then the method's three
 * arguments.
 */
namespace Md.Character
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class RPCA_ReviveAtPosition
    {
        /// <summary>
        /// Position, applyStatus and statueSegment reach both hooks by ref. The method returns nothing,
        /// so neither signature has a returnValue.
        /// </summary>
        public delegate void PostfixSignature(global::Character self, ref global::UnityEngine.Vector3 position, ref bool applyStatus, ref int statueSegment);
        public delegate void PrefixSignature(global::Character self, ref global::UnityEngine.Vector3 position, ref bool applyStatus, ref int statueSegment);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::Character);
            // Matching is by exact parameter types: Vector3, bool and int, in that order, on a
            // method Character declares itself. Any change to that list makes each hook call throw
            // MissingMethodException.
            MethodInfo? method = type.GetMethod("RPCA_ReviveAtPosition", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, [typeof(global::UnityEngine.Vector3), typeof(bool), typeof(int)], null) ?? throw new MissingMethodException("Character", "RPCA_ReviveAtPosition");
            return method;
        }
    }
}
