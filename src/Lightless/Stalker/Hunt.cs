/*
 * Tracks the local player's hunt level in the range 0..1. Each Tick raises the level while fear is
 * active and the player is alone, and lowers it near a lit campfire. It then publishes a rounded
 * percent and the alone flag as a Photon player property for other clients to read. Remote levels
 * come only from that property, so they are coarser than the local one. Entry points check Running
 * and reset state when the local character changes. HuntProbe reports this state and sets the
 * level by hand.
 */
using System;
using System.Globalization;
using Common.Net;
using Lightless.Fear;
using Lightless.Refills;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Lightless.Stalker;

internal static class Hunt
{
    /// <summary>
    /// Once alone, a player must come this many metres inside the configured distance to stop
    /// counting as alone, which keeps the flag from flickering at the edge.
    /// </summary>
    private const float AloneHysteresis = 3f;

    /// <summary>
    /// Starts at (0, false) and is sent as the two-int array from HuntRules.Pack.
    /// </summary>
    private static readonly PublishedProperty<(int percent, bool alone)> Property =
        PublishedProperty<(int percent, bool alone)>.OfLocalPlayer(
            "Lightless.Hunt",
            (0, false),
            value => HuntRules.Pack(value.percent, value.alone));

    /// <summary>
    /// The character the level belongs to; a different local character triggers a reset.
    /// </summary>
    private static Character _character;
    private static float _level;
    private static bool _alone;
    /// <summary>
    /// Lets "Hunt: full." log once each time the level reaches full, rather than every frame.
    /// </summary>
    private static bool _full;

    internal static (int percent, bool alone) Published => Property.Value;

    internal static float Level => _level;

    private static bool OnIsland => GameHandler.IsOnIsland && PhotonNetwork.InRoom;

    public static void Tick()
    {
        var local = Character.localCharacter;
        if (!Running(local))
        {
            Drop("not running");
            return;
        }

        if (local != _character)
        {
            Drop("new character");
            _character = local;
        }

        var settings = Plugin.Settings;
        var delta = Time.deltaTime;

        // Example: with a 30 m setting, a player who is not yet alone becomes alone beyond 30 m,
        // but an alone player stays alone until someone is within 27 m.
        _alone = IsAloneNow(local, settings.StalkerAloneDistance.Value - (_alone ? AloneHysteresis : 0f));

        // Both changes scale with frame time and can apply in the same frame, partly cancelling
        // each other.
        var level = _level;
        if (FearDriver.Active && _alone)
            level = HuntRules.AfterAlone(level, delta, settings.StalkerAloneSecondsToGrab.Value);
        // Dead players do not recover at campfires.
        if (!local.data.dead && Campfires.NearLit(local.Center))
            level = HuntRules.AfterCampfire(level, delta, settings.StalkerCampfireSecondsToClear.Value);
        SetLevel(level);

        Publish(HuntRules.ToPercent(_level), _alone);
    }

    public static void Restore()
    {
        _character = null;
        _level = 0f;
        _alone = false;
        _full = false;
        Property.Clear();
    }

    public static void OnLocalPanic()
    {
        var local = Character.localCharacter;
        if (!Running(local))
            return;
        if (local != _character)
        {
            Drop("new character");
            _character = local;
        }

        // No publish happens here; the next Tick does it.
        SetLevel(HuntRules.AfterPanic(_level, Plugin.Settings.StalkerPanicsToGrab.Value));
    }

    public static void Reprieve()
    {
        var local = Character.localCharacter;
        if (!Running(local))
            return;
        if (local != _character)
        {
            Drop("new character");
            _character = local;
        }

        SetLevel(HuntRules.AfterReprieve(_level, Plugin.Settings.StalkerPanicsToGrab.Value));
        Publish(HuntRules.ToPercent(_level), _alone);
        Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "Hunt: reprieve, level now {0:0.00}.", _level));
    }

    /// <summary>
    /// Unlike Drop, this keeps the character and the alone flag, and publishes zero percent with
    /// the current alone state.
    /// </summary>
    public static void ResetLocal()
    {
        if (_level > 0f)
            Plugin.Log.LogInfo("Hunt: reset.");
        _level = 0f;
        _full = false;
        Publish(0, _alone);
    }

    public static float LevelOf(Character character)
    {
        if (character == null)
            return 0f;
        // Local reads use the exact level, while remote reads convert the published percent, so a
        // remote 0.97 reads as 0.95.
        return character.IsLocal ? _level : HuntRules.FromPercent(ReadPublished(character).percent);
    }

    public static bool IsAlone(Character character)
    {
        if (character == null)
            return false;
        return character.IsLocal ? _alone : ReadPublished(character).alone;
    }

    internal static (int percent, bool alone) ReadPublished(Character character)
    {
        // A missing or malformed property reads as (0, false).
        var player = character.photonView != null ? character.photonView.Owner : null;
        if (!Property.TryRead(player, out var value) || !HuntRules.TryUnpack(value, out var percent, out var alone))
            return (0, false);
        return (percent, alone);
    }

    internal static bool TrySetLocal(float level)
    {
        var local = Character.localCharacter;
        if (!Running(local))
            return false;
        if (local != _character)
        {
            Drop("new character");
            _character = local;
        }

        SetLevel(level);
        Publish(HuntRules.ToPercent(_level), _alone);
        return true;
    }

    private static bool Running(Character local)
    {
        var settings = Plugin.Settings;
        return settings.StalkerEnabled.Value && settings.DarknessEnabled.Value && OnIsland && local != null;
    }

    /// <summary>
    /// Publishes (0, false) so that other clients see the reset too.
    /// </summary>
    private static void Drop(string reason)
    {
        if (_level > 0f)
            Plugin.Log.LogInfo("Hunt: reset (" + reason + ").");
        _character = null;
        _level = 0f;
        _alone = false;
        _full = false;
        Publish(0, false);
    }

    private static void SetLevel(float level)
    {
        _level = HuntRules.Normalise(level);
        var full = HuntRules.IsFull(_level);
        if (full && !_full)
            Plugin.Log.LogInfo("Hunt: full.");
        _full = full;
    }

    /// <summary>
    /// Bots and zombies are ignored. Unconscious players count as present but are left out of the
    /// distance. So a player whose only companions are unconscious is alone at any threshold, while
    /// a player with nobody else present is never alone.
    /// </summary>
    private static bool IsAloneNow(Character local, float aloneDistance)
    {
        var others = false;
        var nearest = float.PositiveInfinity;
        var center = local.Center;
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || c == local || c.isBot || c.isZombie)
                continue;
            others = true;
            if (c.data.fullyConscious)
                nearest = Mathf.Min(nearest, Vector3.Distance(center, c.Center));
        }

        return HuntRules.IsAlone(others, nearest, aloneDistance);
    }

    private static void Publish(int percent, bool alone)
    {
        // Tick calls this every frame; when Set returns false, the log line is skipped.
        if (!Property.Set((percent, alone)))
            return;
        var nothing = percent == 0 && !alone;
        Plugin.Log.LogInfo(nothing ? "Hunt: publishing nothing." : $"Hunt: publishing {percent} %{(alone ? ", alone" : "")}.");
    }
}

public static class HuntProbe
{
    public static string Describe()
    {
        var text = new System.Text.StringBuilder();
        var settings = Plugin.Settings;
        text.AppendLine(Invariant(
            $"enabled={settings.StalkerEnabled.Value} darkness={settings.DarknessEnabled.Value} fearActive={FearDriver.Active} onIsland={GameHandler.IsOnIsland} inRoom={PhotonNetwork.InRoom}"));
        text.AppendLine(Invariant(
            $"panicsToGrab={settings.StalkerPanicsToGrab.Value} aloneDistance={settings.StalkerAloneDistance.Value} aloneSeconds={settings.StalkerAloneSecondsToGrab.Value} campfireSeconds={settings.StalkerCampfireSecondsToClear.Value}"));
        var (percent, alone) = Hunt.Published;
        text.AppendLine(percent == 0 && !alone ? "local publishes: nothing" : Invariant($"local publishes: {percent} %{(alone ? ", alone" : "")}"));
        foreach (var character in Character.AllCharacters)
        {
            if (character == null)
                continue;
            var (otherPercent, otherAlone) = Hunt.ReadPublished(character);
            text.AppendLine(Invariant(
                $"{character.characterName}{(character.IsLocal ? " (local)" : "")}: level {Hunt.LevelOf(character):0.00} alone={Hunt.IsAlone(character)} [published {otherPercent} %{(otherAlone ? ", alone" : "")}]"));
        }

        return text.ToString();
    }

    /// <summary>
    /// The level goes through the hunt's normalisation, so a value below 0 becomes 0 and anything
    /// at or above 0.9999 becomes full.
    /// </summary>
    public static string Set(float level)
    {
        if (!Hunt.TrySetLocal(level))
            return "hunt levels are not tracked (needs the island, Stalker and Darkness enabled and a local character)";
        return FormattableString.Invariant($"local hunt level set to {Hunt.Level:0.00}");
    }

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
