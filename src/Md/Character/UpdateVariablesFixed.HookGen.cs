/*
 * Lets callers hook Character.UpdateVariablesFixed through MonoDetour. Target resolves the method
 * by reflection. Prefix, Postfix and ILHook each resolve it afresh before registering the caller's
 * delegate or IL manipulator on the given manager, or on the shared default manager when none is
 * given. Hooks receive only the Character instance.
 */
namespace Md.Character
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class UpdateVariablesFixed
    {
        public delegate void PostfixSignature(global::Character self);
        public delegate void PrefixSignature(global::Character self);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::Character);
            // The empty type list selects the overload without parameters, and DeclaredOnly
            // ignores any version inherited from a base class. If nothing matches,
            // MissingMethodException is thrown.
            MethodInfo? method = type.GetMethod("UpdateVariablesFixed", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("Character", "UpdateVariablesFixed");
            return method;
        }
    }
}
