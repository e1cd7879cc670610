/*
 * Builds a Frame snapshot of every character for the stalker's decisions, reading Unity and game
 * state once per call. Build walks Character.AllCharacters, skips destroyed entries, turns each
 * into a CharacterSense through Sense, and adds the body's own BodySense plus tuning read from the
 * plugin settings, passing an optional order and flare hit through. The character list handed to
 * each Frame is the same object on every call, cleared and refilled rather than replaced.
 */
using System;
using System.Collections.Generic;
using Common.Characters;
using Lightless.Dread;
using Lightless.Lighting;
using Lightless.Stalker.Mind;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;

namespace Lightless.Stalker;

/// <summary>
/// Where the brain's notion of the world comes from: one place that reads the game and writes down what it saw, and the
/// decisions are made afterwards from that record alone.
/// </summary>
internal sealed class Senses
{
    private readonly List<CharacterSense> _characters = new();

    /// <summary>The item keys each character's entry refers to, kept between frames rather than built each one.</summary>
    private readonly List<List<Guid>> _keys = new();

    /// <summary>
    /// index counts only non-null characters, so key list n belongs to the nth live character; a
    /// list is added the first time an index is reached and none is ever removed.
    /// </summary>
    public Frame Build(Character body, Order? order = null, CharacterId? flareHit = null)
    {
        var live = Character.AllCharacters;
        _characters.Clear();
        var index = 0;
        foreach (var character in live)
        {
            if (character == null) continue;
            if (index == _keys.Count) _keys.Add(new List<Guid>());
            _characters.Add(Sense(character, body, _keys[index++]));
        }

        return new Frame(UnityEngine.Time.time, UnityEngine.Time.deltaTime, TuningFromSettings(),
            BodyOf(body), _characters, order, flareHit);
    }

    private static CharacterSense Sense(Character character, Character body, List<Guid> keys)
    {
        var data = character.data;
        var isBody = character == body;
        // Valid rules out bots and dead, passed out or warping characters; Down below also counts
        // a character still falling.
        var alive = !character.isBot && !data.dead && !data.passedOut && !data.fullyPassedOut && !character.warping;

        var item = data.currentItem;
        Vector3? heldFlame = null;
        keys.Clear();
        // Only a lit enclosed lantern in hand supplies HeldFlame, taken from its light's position
        // when it has one and otherwise from the item's.
        if (item != null && item.data != null && Lights.IsEnclosedLantern(item, out var lantern) && lantern.lit)
        {
            keys.Add(item.data.guid);
            heldFlame = Vectors.ToNumerics(lantern.lanternLight != null ? lantern.lanternLight.transform.position : item.transform.position);
        }

        // A stowed lantern's item counts as well as the one in hand.
        var stowed = CharacterSlots.Pocket(character.player, StowedLanterns.SlotOf(character));
        // Added even when unlit. Only the lantern in hand sets HeldFlame.
        if (stowed?.data != null) keys.Add(stowed.data.guid);

        // The body itself is always reported as Dark, unhunted and not alone, whatever light
        // reaches it; Wall is the climb normal only while climbing.
        return new CharacterSense(
            Id: CharacterMap.IdOf(character),
            Name: character.characterName,
            Center: Vectors.ToNumerics(character.Center),
            Head: Vectors.ToNumerics(character.Head),
            Look: Vectors.ToNumerics(data.lookDirection),
            IsBody: isBody,
            Bot: character.isBot,
            Dead: data.dead,
            Valid: alive,
            Down: data.passedOut || data.fullyPassedOut || data.fallSeconds > 0f,
            Exposure: isBody ? Exposure.Dark : ExposureOf(character),
            Hunt: isBody ? 0f : Hunt.LevelOf(character),
            Alone: !isBody && Hunt.IsAlone(character),
            Snuff: SnuffOf(character),
            OwnLanternKeys: keys,
            HeldFlame: heldFlame,
            Wall: data.isClimbing ? Vectors.ToNumerics(data.climbNormal) : null);
    }

    /// <summary>
    /// Dark when the character is barely lit at all, <see cref="Exposure.OwnLantern"/> when only its own lanterns light it,
    /// and <see cref="Exposure.Protected"/> when other light reaches it too.
    /// </summary>
    internal static Exposure ExposureOf(Character character)
    {
        // Both checks use <= 0.05: a total of 0.30 with 0.03 left after removing own lanterns
        // gives OwnLantern, while a total of 0.05 is already Dark.
        if (LitQuery.LightLevel(character) <= DarknessAt)
        {
            return Exposure.Dark;
        }

        return LitQuery.LevelWithoutOwnLanterns(character) <= DarknessAt ? Exposure.OwnLantern : Exposure.Protected;
    }

    private static SnuffState SnuffOf(Character character)
    {
        // Out and Warning are tested first, so a snuff still running after them can only be
        // relighting; a finished entry maps to None.
        if (LanternSnuff.IsOut(character)) return SnuffState.Out;
        if (LanternSnuff.IsWarning(character)) return SnuffState.Warning;
        return LanternSnuff.IsRunning(character) ? SnuffState.Relighting : SnuffState.None;
    }

    private const float DarknessAt = 0.05f;

    private static BodySense BodyOf(Character body)
    {
        var data = body.data;
        // The grabbed character becomes an ID, or null when nothing is held; kick mode reads false
        // without a grabbing component.
        var grab = data.grabbedPlayer;
        return new BodySense(
            Vectors.ToNumerics(body.Center),
            Vectors.ToNumerics(body.Head),
            Vectors.ToNumerics(data.lookDirection),
            body.warping,
            StalkerBrain.IsParked(body),
            data.isClimbing,
            data.isClimbingAnything,
            data.isGrounded,
            data.sinceGrounded,
            data.sinceClimb,
            body.refs.grabbing != null && body.refs.grabbing.isKickMode,
            grab != null ? CharacterMap.IdOf(grab) : null,
            Vectors.ToNumerics(data.climbNormal));
    }

    private static Tuning TuningFromSettings()
    {
        var s = Plugin.Settings;
        // Read fresh on every Build, so changed settings apply on the next frame. Arguments are
        // positional and many share a type, so their order must match the Tuning constructor
        // exactly.
        return new Tuning(
            s.StalkerLitEncounterRate.Value,
            s.StalkerGrabChanceAtNoHunt.Value,
            s.StalkerSnuffWarnSeconds.Value,
            s.StalkerSnuffSeconds.Value,
            s.StalkerSnuffCooldown.Value,
            s.StalkerBeamSecondsToRetreat.Value,
            s.StalkerCloseCallFear.Value,
            s.StalkerNoticeFear.Value,
            s.StalkerNoticeFearOthers.Value,
            s.StalkerGrabInjury.Value,
            s.StalkerFryDistance.Value,
            s.StalkerFrySeconds.Value,
            s.StalkerFryMaxSeconds.Value,
            s.StalkerHerdDistance.Value,
            s.StalkerCliffDropMetres.Value,
            s.StalkerCliffReprieveGapScale.Value,
            s.StalkerEncounterInterval.Value,
            s.StalkerHuntedEncounterInterval.Value,
            s.StalkerHuntOnWalls.Value,
            s.StalkerLurkClimbSpeed.Value,
            s.StalkerClimbSpeed.Value,
            s.StalkerEncounterCooldown.Value,
            s.StalkerAttempts.Value,
            s.StalkerRegroupMinSeconds.Value,
            s.StalkerRegroupMaxSeconds.Value,
            s.StalkerAppearMinDistance.Value,
            s.StalkerAppearMaxDistance.Value);
    }
}
