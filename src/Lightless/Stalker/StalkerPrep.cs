using Lightless.Fear;
using UnityEngine;

namespace Lightless.Stalker;

// Console prep for trying the stalker: fear off in memory and the hunt level
// at 0, and back again.
internal static class StalkerPrep
{
    // The flashlight prefab's name, empty until it is known.
    public static string FlashlightName => Lightless.Items.Flashlight.PrefabName ?? "";

    public static string Apply()
    {
        FearDriver.Suppressed = true;
        // Fear is suppressed even when no hunt is running to set to 0.
        return "fear off (in memory), " + (Hunt.TrySetLocal(0f) ? "hunt level 0" : "hunt level not running");
    }

    public static string Undo()
    {
        // Only fear is undone. The hunt level stays wherever Apply left it.
        FearDriver.Suppressed = false;
        return "fear back to its setting";
    }

    /// <summary>
    /// Invariant formatting, so the level always prints with a dot, for example "0.50".
    /// </summary>
    public static string Describe() =>
        $"fear {(FearDriver.Suppressed ? "off (prep)" : Plugin.Settings.FearEnabled.Value ? "on" : "off (setting)")}, hunt level {Hunt.Level.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";
}
