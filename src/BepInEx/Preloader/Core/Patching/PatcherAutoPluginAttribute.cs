using System;
using System.Diagnostics;

namespace BepInEx.Preloader.Core.Patching;

/// <summary>
/// Conditional on CodeGeneration, so applying it leaves nothing in compiled metadata unless that
/// symbol is defined.
/// </summary>
[Conditional("CodeGeneration")]
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class PatcherAutoPluginAttribute : Attribute
{
    public PatcherAutoPluginAttribute(string? id = null, string? name = null, string? version = null) { }
}
