namespace Lightless.Lighting;

using UnityEngine;

/// A lit lantern in your hand pours its red into your own view, which is the one place it hurts.
internal static class HeldLanternGlare
{
    /// <summary>
    /// The glow hidden now and its enabled state before hiding, so Restore can put it back.
    /// </summary>
    private static ParticleSystemRenderer _hidden;
    private static bool _wasEnabled;

    /// Hidden every frame rather than once: the game may switch the glow back on, which would undo
    /// a single write.
    public static void Tick()
    {
        var glow = FindHeldGlow();

        // When the held glow changes, including to none, the previous one gets its earlier state
        // back before the new one is taken.
        if (glow != _hidden)
        {
            Restore();
            _hidden = glow;
            // Captured at takeover, before this mod disables it, so it records the game's own
            // state.
            _wasEnabled = glow != null && glow.enabled;
        }

        if (_hidden != null)
        {
            _hidden.enabled = false;
        }
    }

    public static void Restore()
    {
        if (_hidden != null)
        {
            _hidden.enabled = _wasEnabled;
        }

        _hidden = null;
    }

    /// The held lantern's light particle renderer, when hiding it is switched on.
    private static ParticleSystemRenderer FindHeldGlow()
    {
        // With either setting off or off the island, no glow is returned, and the next Tick
        // restores any glow that was hidden.
        if (!Plugin.Settings.DarknessEnabled.Value ||
            !Plugin.Settings.HideHeldLanternGlare.Value ||
            !GameHandler.IsOnIsland)
        {
            return null;
        }

        var local = Character.localCharacter;

        if (local == null)
        {
            return null;
        }

        var item = local.data.currentItem;

        return item != null &&
            item.TryGetComponent(out Lantern lantern) &&
            lantern.lightParticle != null &&
            lantern.lightParticle.TryGetComponent(out ParticleSystemRenderer glow)
                ? glow
                : null;
    }
}
