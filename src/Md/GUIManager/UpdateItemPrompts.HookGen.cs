/*
 * Lets callers hook GUIManager.UpdateItemPrompts through MonoDetour. Target resolves the method by
 * reflection. Prefix, Postfix and ILHook each repeat that lookup and register the caller's
 * delegate or IL manipulator on the given manager, or on the shared default manager when none is
 * given. Hooks receive only the GUIManager instance.
 */
namespace Md.GUIManager
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class UpdateItemPrompts
    {
        public delegate void PostfixSignature(global::GUIManager self);
        public delegate void PrefixSignature(global::GUIManager self);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::GUIManager);
            // Only a parameterless UpdateItemPrompts declared on GUIManager itself matches,
            // whatever its visibility. An inherited or overloaded one leads to
            // MissingMethodException.
            MethodInfo? method = type.GetMethod("UpdateItemPrompts", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("GUIManager", "UpdateItemPrompts");
            return method;
        }
    }
}
