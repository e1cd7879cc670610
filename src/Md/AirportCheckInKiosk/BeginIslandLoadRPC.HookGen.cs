/*
 * Lets callers hook AirportCheckInKiosk.BeginIslandLoadRPC through MonoDetour. Target resolves the
 * method by reflection. Prefix, Postfix and ILHook each resolve it again and pass it, with the
 * caller's delegate, to the supplied manager, or to the shared default manager when none is
 * supplied. Hooks get the kiosk instance as self, followed by the method's three arguments.
 */
namespace Md.AirportCheckInKiosk
{
    using System;
    using System.Reflection;
    using MonoDetour;
    using MonoDetour.Cil;
    using MonoDetour.HookGen;

    internal static class BeginIslandLoadRPC
    {
        /// <summary>
        /// The three arguments reach both hooks by ref; a prefix that assigns one changes what the
        /// original loads.
        /// </summary>
        public delegate void PostfixSignature(global::AirportCheckInKiosk self, ref string sceneName, ref int ascent, ref byte[] serializedRunSettings);
        public delegate void PrefixSignature(global::AirportCheckInKiosk self, ref string sceneName, ref int ascent, ref byte[] serializedRunSettings);

        public static MonoDetourHook Prefix(PrefixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PrefixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook Postfix(PostfixSignature hook, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).Hook<DetourTypes.PostfixDetour>(Target(), hook, config, applyByDefault);

        public static MonoDetourHook ILHook(ILManipulationInfo.Manipulator manipulator, MonoDetourConfig? config = null, bool applyByDefault = true, MonoDetourManager? manager = null) =>
            (manager ?? DefaultMonoDetourManager.Instance).ILHook(Target(), manipulator, config, applyByDefault);

        public static MethodBase Target()
        {
            Type type = typeof(global::AirportCheckInKiosk);
            // The lookup wants exactly string, int and byte[], in that order, on a method declared
            // by AirportCheckInKiosk itself. If the parameter list changes, every hook call throws
            // MissingMethodException.
            MethodInfo? method = type.GetMethod("BeginIslandLoadRPC", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, [typeof(string), typeof(int), typeof(byte[])], null) ?? throw new MissingMethodException("AirportCheckInKiosk", "BeginIslandLoadRPC");
            return method;
        }
    }
}
