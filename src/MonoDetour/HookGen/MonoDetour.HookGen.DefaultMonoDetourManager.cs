/*
 * Holds one MonoDetourManager, built once at type initialization and named after this assembly's
 * simple name, which may be null.
 */
using System.Reflection;

namespace MonoDetour.HookGen;

internal static class DefaultMonoDetourManager
{
    internal static MonoDetourManager New()
    {
        Assembly assembly = typeof(DefaultMonoDetourManager).Assembly;
        string? modId = assembly.GetName().Name;
        return new MonoDetourManager(modId);
    }

    internal static MonoDetourManager Instance { get; } = New();
}
