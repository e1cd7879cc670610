/*
 * Lets callers hook the static LootData.PopulateLootData through MonoDetour. Target resolves it by
 * reflection. Prefix, Postfix and ILHook each resolve it afresh and register the caller's delegate
 * or IL manipulator on the given manager, or on the shared default manager when none is given.
 */
namespace Md.LootData
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class PopulateLootData
    {
        /// <summary>
        /// The target is static and takes no arguments, so neither signature has any parameter.
        /// </summary>
        public delegate void PostfixSignature();
        public delegate void PrefixSignature();

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::LootData);
            // BindingFlags.Static takes the place of the Instance flag used for instance targets,
            // so an instance method of that name would not match. The lookup also requires no
            // parameters and a declaration on LootData itself, or it throws
            // MissingMethodException.
            MethodInfo? method = type.GetMethod("PopulateLootData", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("LootData", "PopulateLootData");
            return method;
        }
    }
}
