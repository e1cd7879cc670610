using UnityEngine;

namespace Lightless.Fear;

/// <summary>
/// Endurance refills slowly when afraid enough.
///
/// Only refilling is changed and only for the local character: spending stamina is never touched.
/// </summary>
internal static class FearStamina
{
    private static float _before;

    /// <summary>Remembers stamina before the method runs, so the raise below stays the game's own.</summary>
    public static void BeforeRegen(Character character)
    {
        // Recorded for every character, but only the local one uses it. BeforeRegen and AfterRegen
        // must bracket the same regen call.
        _before = character.data.currentStamina;
    }

    public static void AfterRegen(Character character)
    {
        if (!character.IsLocal) return;

        float multiplier = Multiplier;
        float raise = character.data.currentStamina - _before;
        // Only a positive raise is scaled, and any loss passes through. For example, a raise of
        // 0.1 at a multiplier of 0.5 keeps 0.05.
        if (multiplier < 1f && raise > 0f)
            character.data.currentStamina = _before + raise * multiplier;
    }

    private static float Multiplier
    {
        get
        {
            if (!FearDriver.Active || FearDriver.Meter.Tier < FearTier.Afraid) return 1f;
            // The value is clamped to 0..1, so the setting can only slow refilling or stop it.
            return Mathf.Clamp01(Plugin.Settings.FearStaminaRegenMultiplier.Value);
        }
    }
}
