using System;
using System.Diagnostics;

using BepInEx.Preloader.Core.Patching;

namespace BepInEx;

/// <summary>
/// Conditional on the CodeGeneration symbol, so uses of this attribute are left out of compiled
/// metadata unless that symbol is defined.
/// </summary>
[Conditional("CodeGeneration")]
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class BepInAutoPluginAttribute : Attribute
{
    public BepInAutoPluginAttribute(string? id = null, string? name = null, string? version = null) { }
}
