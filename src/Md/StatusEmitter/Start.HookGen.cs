/*
 * Lets callers hook StatusEmitter.Start through MonoDetour. Target resolves the method by
 * reflection. Prefix, Postfix and ILHook each resolve it anew and register the caller's delegate
 * or IL manipulator on the given manager, or on the shared default one. A missing Start therefore
 * throws only once a hook is requested. Hooks receive just the StatusEmitter instance.
 */
namespace Md.StatusEmitter
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    /// <summary>
    /// Shares its name with Md.AOE.Start, so code using both needs the namespace to tell them
    /// apart.
    /// </summary>
    internal static class Start
    {
        /// <summary>
        /// Separate from Md.StatusEmitter.Update; this class resolves Start on StatusEmitter.
        /// </summary>
        public delegate void PostfixSignature(global::StatusEmitter self);
        public delegate void PrefixSignature(global::StatusEmitter self);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::StatusEmitter);
            // Only a parameterless Start declared on StatusEmitter itself matches, whatever its
            // visibility.
            MethodInfo? method = type.GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("StatusEmitter", "Start");
            return method;
        }
    }
}
