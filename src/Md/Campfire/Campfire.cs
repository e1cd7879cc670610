/*
 * Each of five Campfire instance methods gets a static class here that finds the method by
 * reflection and attaches MonoDetour prefix, postfix or IL hooks to it. Every class has the same
 * shape: delegate types that fix the hook's signature, three registration methods, and a Target
 * that looks the method up. Each registration call resolves Target afresh and hands it, with the
 * hook, config and applyByDefault, to the passed manager, or else to the shared
 * DefaultMonoDetourManager.Instance. A prefix receives the instance and any arguments. A postfix
 * also receives a non-void result by reference.
 */
using System;


#pragma warning disable CS8794
namespace Md.Campfire;

/// <summary>
/// Hooks Campfire's Update, looked up with no parameters; its postfix delegate carries no result,
/// only the instance.
/// </summary>
internal static class Update
{
    /// <summary>
    /// The instance is passed as self, the Campfire whose Update is being called.
    /// </summary>
    public delegate void PrefixSignature(global::Campfire self);
    public delegate void PostfixSignature(global::Campfire self);

    /// <summary>
    /// When manager is null the hook goes onto DefaultMonoDetourManager.Instance, the manager
    /// PluginHost.Stop disposes; a hook created on any other manager is not part of that disposal.
    /// </summary>
    public static MonoDetour.MonoDetourHook Prefix(
        PrefixSignature hook,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .Hook<MonoDetour.DetourTypes.PrefixDetour>(
            Target(), hook, config, applyByDefault
        );

    /// <summary>
    /// Same path as Prefix but with PostfixDetour; Target() is resolved again here rather than
    /// shared with an earlier Prefix call.
    /// </summary>
    public static MonoDetour.MonoDetourHook Postfix(
        PostfixSignature hook,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .Hook<MonoDetour.DetourTypes.PostfixDetour>(
            Target(), hook, config, applyByDefault
        );

    /// <summary>
    /// Passes the resolved method and an IL manipulator to the manager's ILHook in place of a
    /// delegate, for edits to Update's own body rather than code around it.
    /// </summary>
    public static MonoDetour.MonoDetourHook ILHook(
        MonoDetour.Cil.ILManipulationInfo.Manipulator manipulator,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .ILHook(
            Target(), manipulator, config, applyByDefault
        );

    /// <summary>
    /// Nothing is cached, so the reflection lookup repeats for every hook created.
    /// </summary>
    public static System.Reflection.MethodBase Target()
    {
        System.Type type = typeof(global::Campfire);

        // Instance with Public and NonPublic finds Update whatever its access, but DeclaredOnly
        // limits the search to Campfire itself, so an Update declared only on a base class is not
        // found; the empty type array matches only the overload with no parameters.
        System.Reflection.MethodInfo method = type.GetMethod(
            "Update",
            global::System.Reflection.BindingFlags.DeclaredOnly
                | global::System.Reflection.BindingFlags.Instance
                | global::System.Reflection.BindingFlags.NonPublic
                | global::System.Reflection.BindingFlags.Public,
            null,
            global::System.Array.Empty<global::System.Type>(),
            null);

        // A null result means no declared instance method with this name and parameter list
        // exists.
        if (method is null)
        {
            // The failure surfaces from whichever of Prefix, Postfix or ILHook asked, at the
            // moment that hook is being created.
            throw new global::System.MissingMethodException(type.Name, "Update");
        }

        return method;
    }
}

/// <summary>
/// Hooks Campfire's parameterless Center, whose result is a Vector3.
/// </summary>
internal static class Center
{
    public delegate void PrefixSignature(global::Campfire self);
    /// <summary>
    /// The postfix receives Center's Vector3 result by reference, next to the instance.
    /// </summary>
    public delegate void PostfixSignature(global::Campfire self, ref global::UnityEngine.Vector3 returnValue);

    public static MonoDetour.MonoDetourHook Prefix(
        PrefixSignature hook,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .Hook<MonoDetour.DetourTypes.PrefixDetour>(
            Target(), hook, config, applyByDefault
        );

    public static MonoDetour.MonoDetourHook Postfix(
        PostfixSignature hook,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .Hook<MonoDetour.DetourTypes.PostfixDetour>(
            Target(), hook, config, applyByDefault
        );

    public static MonoDetour.MonoDetourHook ILHook(
        MonoDetour.Cil.ILManipulationInfo.Manipulator manipulator,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .ILHook(
            Target(), manipulator, config, applyByDefault
        );

    public static System.Reflection.MethodBase Target()
    {
        System.Type type = typeof(global::Campfire);

        // Same lookup rules as Update: declared on Campfire, instance, any access, no parameters.
        System.Reflection.MethodInfo method = type.GetMethod(
            "Center",
            global::System.Reflection.BindingFlags.DeclaredOnly
                | global::System.Reflection.BindingFlags.Instance
                | global::System.Reflection.BindingFlags.NonPublic
                | global::System.Reflection.BindingFlags.Public,
            null,
            global::System.Array.Empty<global::System.Type>(),
            null);

        if (method is null)
        {
            throw new global::System.MissingMethodException(type.Name, "Center");
        }

        return method;
    }
}

/// <summary>
/// Hooks Light_Rpc, the only target in this set that takes arguments.
/// </summary>
internal static class Light_Rpc
{
    /// <summary>
    /// updateSegment and burningFor come by reference, in the target's declared order, so the hook
    /// sees the arguments the call was made with.
    /// </summary>
    public delegate void PrefixSignature(global::Campfire self, ref bool updateSegment, ref float burningFor);
    /// <summary>
    /// The postfix has no result parameter, only the same two arguments by reference.
    /// </summary>
    public delegate void PostfixSignature(global::Campfire self, ref bool updateSegment, ref float burningFor);

    public static MonoDetour.MonoDetourHook Prefix(
        PrefixSignature hook,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .Hook<MonoDetour.DetourTypes.PrefixDetour>(
            Target(), hook, config, applyByDefault
        );

    public static MonoDetour.MonoDetourHook Postfix(
        PostfixSignature hook,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .Hook<MonoDetour.DetourTypes.PostfixDetour>(
            Target(), hook, config, applyByDefault
        );

    public static MonoDetour.MonoDetourHook ILHook(
        MonoDetour.Cil.ILManipulationInfo.Manipulator manipulator,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .ILHook(
            Target(), manipulator, config, applyByDefault
        );

    public static System.Reflection.MethodBase Target()
    {
        System.Type type = typeof(global::Campfire);

        // The Type array must list bool then float, matching the parameter order; an overload with
        // another order or another count does not match, and Target throws.
        System.Reflection.MethodInfo method = type.GetMethod(
            "Light_Rpc",
            global::System.Reflection.BindingFlags.DeclaredOnly
                | global::System.Reflection.BindingFlags.Instance
                | global::System.Reflection.BindingFlags.NonPublic
                | global::System.Reflection.BindingFlags.Public,
            null,
            new Type[] {
                typeof(System.Boolean),
                typeof(System.Single),
            },
            null);

        // Reached when Campfire declares no Light_Rpc taking exactly a bool and a float.
        if (method is null)
        {
            throw new global::System.MissingMethodException(type.Name, "Light_Rpc");
        }

        return method;
    }
}

/// <summary>
/// Hooks the parameterless IsMiniRunEndingCampfire.
/// </summary>
internal static class IsMiniRunEndingCampfire
{
    public delegate void PrefixSignature(global::Campfire self);
    /// <summary>
    /// The postfix receives the bool result by reference.
    /// </summary>
    public delegate void PostfixSignature(global::Campfire self, ref bool returnValue);

    public static MonoDetour.MonoDetourHook Prefix(
        PrefixSignature hook,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .Hook<MonoDetour.DetourTypes.PrefixDetour>(
            Target(), hook, config, applyByDefault
        );

    public static MonoDetour.MonoDetourHook Postfix(
        PostfixSignature hook,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .Hook<MonoDetour.DetourTypes.PostfixDetour>(
            Target(), hook, config, applyByDefault
        );

    public static MonoDetour.MonoDetourHook ILHook(
        MonoDetour.Cil.ILManipulationInfo.Manipulator manipulator,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .ILHook(
            Target(), manipulator, config, applyByDefault
        );

    public static System.Reflection.MethodBase Target()
    {
        System.Type type = typeof(global::Campfire);

        System.Reflection.MethodInfo method = type.GetMethod(
            "IsMiniRunEndingCampfire",
            global::System.Reflection.BindingFlags.DeclaredOnly
                | global::System.Reflection.BindingFlags.Instance
                | global::System.Reflection.BindingFlags.NonPublic
                | global::System.Reflection.BindingFlags.Public,
            null,
            global::System.Array.Empty<global::System.Type>(),
            null);

        if (method is null)
        {
            throw new global::System.MissingMethodException(type.Name, "IsMiniRunEndingCampfire");
        }

        return method;
    }
}

/// <summary>
/// Hooks Campfire's parameterless GetName.
/// </summary>
internal static class GetName
{
    public delegate void PrefixSignature(global::Campfire self);
    /// <summary>
    /// The postfix receives GetName's string result by reference.
    /// </summary>
    public delegate void PostfixSignature(global::Campfire self, ref string returnValue);

    public static MonoDetour.MonoDetourHook Prefix(
        PrefixSignature hook,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .Hook<MonoDetour.DetourTypes.PrefixDetour>(
            Target(), hook, config, applyByDefault
        );

    public static MonoDetour.MonoDetourHook Postfix(
        PostfixSignature hook,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .Hook<MonoDetour.DetourTypes.PostfixDetour>(
            Target(), hook, config, applyByDefault
        );

    public static MonoDetour.MonoDetourHook ILHook(
        MonoDetour.Cil.ILManipulationInfo.Manipulator manipulator,
        MonoDetour.MonoDetourConfig? config = null,
        bool applyByDefault = true,
        MonoDetour.MonoDetourManager? manager = null
    ) => (manager ?? MonoDetour.HookGen.DefaultMonoDetourManager.Instance)
        .ILHook(
            Target(), manipulator, config, applyByDefault
        );

    public static System.Reflection.MethodBase Target()
    {
        System.Type type = typeof(global::Campfire);

        // DeclaredOnly again: a GetName declared only on a base class of Campfire is not found
        // here.
        System.Reflection.MethodInfo method = type.GetMethod(
            "GetName",
            global::System.Reflection.BindingFlags.DeclaredOnly
                | global::System.Reflection.BindingFlags.Instance
                | global::System.Reflection.BindingFlags.NonPublic
                | global::System.Reflection.BindingFlags.Public,
            null,
            global::System.Array.Empty<global::System.Type>(),
            null);

        if (method is null)
        {
            // The exception names Campfire's type and the method that was looked for.
            throw new global::System.MissingMethodException(type.Name, "GetName");
        }

        // The returned MethodInfo is handed straight to the manager by Prefix, Postfix or ILHook.
        return method;
    }
}
