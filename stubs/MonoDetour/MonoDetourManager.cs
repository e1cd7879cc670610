// Stand-in for MonoDetour: the hook manager, which hands each detour to Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using MonoDetour.Cil;
using MonoDetour.HookGen;

namespace MonoDetour
{
    public class MonoDetourManager : IDisposable
    {
        // Every target is patched once with the shared prefix and postfix below; they look up the
        // delegates registered for it here.
        static readonly Harmony Harmony = new Harmony("MonoDetour.StandIn");
        static readonly Dictionary<MethodBase, List<MonoDetourHook>> Registered = new Dictionary<MethodBase, List<MonoDetourHook>>();

        static readonly HarmonyMethod PrefixVoid = Shared(nameof(SharedPrefixVoid));
        static readonly HarmonyMethod PrefixValue = Shared(nameof(SharedPrefixValue));
        static readonly HarmonyMethod PostfixVoid = Shared(nameof(SharedPostfixVoid));
        static readonly HarmonyMethod PostfixValue = Shared(nameof(SharedPostfixValue));

        readonly List<MonoDetourHook> _hooks = new List<MonoDetourHook>();

        public MonoDetourManager(string id) => Id = id;

        public string Id { get; }

        /// <summary>
        /// The config argument is ignored here and the hooks on one target run in the order they
        /// were registered, whereas MonoDetour uses the config to order hooks on the same method.
        /// </summary>
        public MonoDetourHook Hook<TApplier>(MethodBase target, Delegate hook, MonoDetourConfig config = null, bool applyByDefault = true)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (hook == null) throw new ArgumentNullException(nameof(hook));
            bool prefix;
            if (typeof(TApplier) == typeof(DetourTypes.PrefixDetour)) prefix = true;
            else if (typeof(TApplier) == typeof(DetourTypes.PostfixDetour)) prefix = false;
            else throw new NotSupportedException("Applier " + typeof(TApplier).Name + " is not supported by the stand-in.");

            var made = new MonoDetourHook(this, target, hook, prefix);
            _hooks.Add(made);
            if (!Registered.TryGetValue(target, out var list))
            {
                list = new List<MonoDetourHook>();
                Registered[target] = list;
                bool hasValue = HasValue(target);
                Harmony.Patch(target,
                    prefix: hasValue ? PrefixValue : PrefixVoid,
                    postfix: hasValue ? PostfixValue : PostfixVoid);
            }
            list.Add(made);
            if (applyByDefault) made.Apply();
            return made;
        }

        // IL manipulation is not supported by the stand-in; the hook exists and does nothing.
        public MonoDetourHook ILHook(MethodBase target, ILManipulationInfo.Manipulator manipulator, MonoDetourConfig config = null, bool applyByDefault = true)
            => new MonoDetourHook(this, target, null, false);

        public void Dispose()
        {
            foreach (var hook in _hooks.ToArray()) Remove(hook);
            _hooks.Clear();
        }

        internal static void Remove(MonoDetourHook hook)
        {
            hook.Manager._hooks.Remove(hook);
            if (hook.Hook == null || !Registered.TryGetValue(hook.Target, out var list)) return;
            list.Remove(hook);
            if (list.Count > 0) return;
            Registered.Remove(hook.Target);
            bool hasValue = HasValue(hook.Target);
            Harmony.Unpatch(hook.Target, (hasValue ? PrefixValue : PrefixVoid).method);
            Harmony.Unpatch(hook.Target, (hasValue ? PostfixValue : PostfixVoid).method);
        }

        public static void InvokeHookInitializers(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var type in types)
            {
                if (!type.IsDefined(typeof(MonoDetourTargetsAttribute), false)) continue;
                foreach (var method in type.GetMethods(flags))
                {
                    if (!method.IsDefined(typeof(MonoDetourHookInitializeAttribute), false)) continue;
                    Invoke(method, null, Array.Empty<object>());
                }
            }
        }

        static bool HasValue(MethodBase target) => target is MethodInfo info && info.ReturnType != typeof(void);

        static HarmonyMethod Shared(string name)
            => new HarmonyMethod(typeof(MonoDetourManager).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));

        static bool SharedPrefixVoid(object __instance, object[] __args, MethodBase __originalMethod)
        {
            object none = null;
            return RunPrefixes(__instance, __args, __originalMethod, ref none);
        }

        static bool SharedPrefixValue(object __instance, object[] __args, MethodBase __originalMethod, ref object __result)
            => RunPrefixes(__instance, __args, __originalMethod, ref __result);

        static void SharedPostfixVoid(object __instance, object[] __args, MethodBase __originalMethod)
        {
            object none = null;
            RunPostfixes(__instance, __args, __originalMethod, ref none, false);
        }

        static void SharedPostfixValue(object __instance, object[] __args, MethodBase __originalMethod, ref object __result)
            => RunPostfixes(__instance, __args, __originalMethod, ref __result, true);

        static bool RunPrefixes(object instance, object[] args, MethodBase original, ref object result)
        {
            bool runOriginal = true;
            foreach (var hook in HooksOf(original, true))
            {
                object flow = Call(hook, instance, args, original, ref result, false);
                if (flow is DetourTypes.ReturnFlow f && f == DetourTypes.ReturnFlow.SkipOriginal) runOriginal = false;
            }
            return runOriginal;
        }

        static void RunPostfixes(object instance, object[] args, MethodBase original, ref object result, bool hasValue)
        {
            foreach (var hook in HooksOf(original, false))
                Call(hook, instance, args, original, ref result, hasValue);
        }

        static MonoDetourHook[] HooksOf(MethodBase original, bool prefix)
        {
            if (!Registered.TryGetValue(original, out var list)) return Array.Empty<MonoDetourHook>();
            return list.Where(h => h.IsApplied && h.IsPrefix == prefix).ToArray();
        }

        // The delegate takes (self?, args..., returnValue?) all but self by ref; Invoke writes
        // ref arguments back into the array, and from there into Harmony's __args and __result.
        static object Call(MonoDetourHook hook, object instance, object[] args, MethodBase original, ref object result, bool withResult)
        {
            int self = original.IsStatic ? 0 : 1;
            int count = hook.Hook.Method.GetParameters().Length;
            bool passResult = withResult && count == self + args.Length + 1;
            var call = new object[count];
            if (self == 1 && count > 0) call[0] = instance;
            for (int i = 0; i < args.Length && self + i < count; i++) call[self + i] = args[i];
            if (passResult) call[count - 1] = result;

            object returned = Invoke(hook.Hook.Method, hook.Hook.Target, call);

            for (int i = 0; i < args.Length && self + i < count; i++) args[i] = call[self + i];
            if (passResult) result = call[count - 1];
            return returned;
        }

        static object Invoke(MethodInfo method, object target, object[] call)
        {
            try { return method.Invoke(target, call); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }

    public class MonoDetourHook : IDisposable
    {
        internal MonoDetourHook(MonoDetourManager manager, MethodBase target, Delegate hook, bool prefix)
        {
            Manager = manager;
            Target = target;
            Hook = hook;
            IsPrefix = prefix;
        }

        public MonoDetourManager Manager { get; }
        public MethodBase Target { get; }
        internal Delegate Hook { get; }
        internal bool IsPrefix { get; }
        public bool IsApplied { get; private set; }

        public void Apply() => IsApplied = Hook != null;
        public void Undo() => IsApplied = false;
        public void Dispose() { IsApplied = false; MonoDetourManager.Remove(this); }
    }

    public class MonoDetourConfig
    {
    }

    public static class DetourTypes
    {
        public sealed class PrefixDetour { }
        public sealed class PostfixDetour { }

        public enum ReturnFlow
        {
            None,
            SkipOriginal,
        }
    }
}

namespace MonoDetour.HookGen
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MonoDetourTargetsAttribute : Attribute
    {
        public MonoDetourTargetsAttribute() { }
        public MonoDetourTargetsAttribute(Type targetType) => TargetType = targetType;
        public Type TargetType { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoDetourHookInitializeAttribute : Attribute
    {
    }
}

namespace MonoDetour.Cil
{
    public class ILManipulationInfo
    {
        public delegate void Manipulator(ILManipulationInfo info);
    }
}
