/*
 * Runs timed lantern snuffs per character: each flickers through a warning, goes dark, fades back
 * over half a second, and then ends. Begin, End and Cancel send a message over a Photon channel
 * and pass their local change as a callback, while OnEvent applies the same changes when a message
 * arrives, all working on the shared Snuffs table. Tick must be called each frame, because it
 * stops and restarts particle flames and plays sounds as stages change, and it drops finished or
 * destroyed entries. Multiplier and KeepFuel read the same table to dim carried lanterns and give
 * back fuel while they are dark.
 */
using System.Collections.Generic;
using Common.Characters;
using Common.Net;
using Lightless.Lighting;
using Lightless.Refills;
using UnityEngine;

namespace Lightless.Stalker;

internal static class LanternSnuff
{
    /// <summary>
    /// One character's snuff, timed from the Time.time it began; WentOut and CameBack latch so the
    /// dark sound and the relight each happen once, and Flame holds the lantern whose particles are
    /// stopped.
    /// </summary>
    private sealed class Snuff
    {
        public Snuff(float start, float warnSeconds, float darkSeconds)
        {
            OutStarts = start + warnSeconds;
            OutEnds = start + warnSeconds + darkSeconds;
        }

        public float OutStarts { get; }
        public float OutEnds { get; }
        public bool WentOut;
        public bool CameBack;
        public Lantern Flame;

        /// <summary>
        /// Example: begun at 10 with 2 warning and 3 dark seconds, this gives Warning before 12,
        /// Out until 15, Relighting until 15.5 and Over after that; with zero dark seconds Out is
        /// never returned.
        /// </summary>
        public Stage StageAt(float time)
        {
            if (time < OutStarts) return Stage.Warning;
            if (time < OutEnds) return Stage.Out;
            if (time < OutEnds + RelightSeconds) return Stage.Relighting;
            return Stage.Over;
        }
    }

    /// <summary>
    /// Order matters: Tick compares with &gt;= Relighting, so Relighting and Over must stay last.
    /// </summary>
    private enum Stage { Warning, Out, Relighting, Over }

    private const float RelightSeconds = 0.50f;

    /// <summary>
    /// Flicker depth handed to FlickerCurve during the warning.
    /// </summary>
    private const float WarnDepth = 0.95f;

    private static readonly Dictionary<Character, Snuff> Snuffs = new();

    /// <summary>
    /// Reused scratch list: entries cannot be removed from Snuffs while it is being enumerated, so
    /// Tick collects them here and removes them afterwards.
    /// </summary>
    private static readonly List<Character> Ended = new();

    private static readonly PhotonChannel Channel = new(175, ChannelFlow.FromHost, OnEvent);

    public static void Listen() => Channel.Start();

    public static void Restore()
    {
        Channel.Stop();
        Clear();
    }

    /// <summary>
    /// Restores every stopped flame without a sound before forgetting the entries; destroyed
    /// characters are skipped.
    /// </summary>
    public static void Clear()
    {
        foreach (var (target, snuff) in Snuffs)
        {
            if (target != null)
            {
                Relight(target, snuff, false);
            }
        }

        Snuffs.Clear();
    }

    public static void Begin(Character target, float warnSeconds, float darkSeconds)
    {
        // Start is passed as a callback instead of being called here; other peers reach it through
        // OnEvent.
        Channel.ToAll(SnuffCodec.PackBegin(ViewIdOf(target), warnSeconds, darkSeconds), () => Start(target, warnSeconds, darkSeconds));
    }

    public static void End(Character target)
    {
        // Nothing is sent without a local entry, and the relight sound plays only if the lantern
        // really went dark and has not come back yet.
        if (!Snuffs.TryGetValue(target, out var snuff)) return;
        Channel.ToAll(SnuffCodec.PackEnd(ViewIdOf(target)), () =>
        {
            Relight(target, snuff, snuff.WentOut && !snuff.CameBack);
            Snuffs.Remove(target);
        });
    }

    public static void Cancel(Character target)
    {
        // Only a snuff still in its warning can be cancelled; its flame has not been stopped, so
        // the local entry is just removed, though the same end message as End is sent.
        if (!IsWarning(target)) return;
        Channel.ToAll(SnuffCodec.PackEnd(ViewIdOf(target)), () => Snuffs.Remove(target));
    }

    private static int ViewIdOf(Character character) =>
        character.photonView != null ? character.photonView.ViewID : -1;

    public static void Tick()
    {
        // Off the island or outside a room, every snuff ends at once with its flame restored.
        if (!GameHandler.IsOnIsland || !Photon.Pun.PhotonNetwork.InRoom)
        {
            if (Snuffs.Count > 0) Clear();
            return;
        }

        var time = UnityEngine.Time.time;
        foreach (var (target, snuff) in Snuffs)
        {
            // Destroyed characters compare equal to null in Unity and are dropped.
            if (target == null)
            {
                Ended.Add(target);
                continue;
            }

            var stage = snuff.StageAt(time);
            // The first tick inside the dark window plays the snuff sound and stops the flame; a
            // frame that jumps past the whole window never sets WentOut, so nothing is stopped or
            // relit.
            if (stage == Stage.Out && !snuff.WentOut)
            {
                snuff.WentOut = true;
                GoOut(target, snuff);
            }
            else if (stage >= Stage.Relighting && snuff.WentOut && !snuff.CameBack)
            {
                Relight(target, snuff, true);
            }

            // Repeated on every dark tick so a lantern drawn mid-darkness is stopped too;
            // StopFlame returns early while the same lantern stays in hand.
            if (stage == Stage.Out)
            {
                StopFlame(target, snuff);
            }

            if (stage == Stage.Over)
            {
                Ended.Add(target);
            }
        }

        foreach (var target in Ended)
        {
            Snuffs.Remove(target);
        }

        Ended.Clear();
    }

    public static bool Any => Snuffs.Count > 0;

    public static bool IsOut(Character character) =>
        character != null && Snuffs.TryGetValue(character, out var snuff) && snuff.StageAt(Time.time) == Stage.Out;

    public static bool IsWarning(Character character) =>
        character != null && Snuffs.TryGetValue(character, out var snuff) && snuff.StageAt(Time.time) == Stage.Warning;

    /// <summary>
    /// True in Warning, Out and Relighting; an Over entry that Tick has not removed yet counts as
    /// finished.
    /// </summary>
    public static bool IsRunning(Character character) =>
        character != null && Snuffs.TryGetValue(character, out var snuff) && snuff.StageAt(Time.time) != Stage.Over;

    /// <summary>
    /// The character holding the lantern in hand when it is an enclosed lantern; otherwise null.
    /// </summary>
    public static Character Carrier(Lantern lantern)
    {
        var item = lantern.item;
        if (item == null || item.itemState != ItemState.Held || !Lights.IsEnclosedLantern(item, out _))
        {
            return null;
        }

        return item.trueHolderCharacter;
    }

    public static float Multiplier(Lantern lantern)
    {
        // Quick path when no snuff runs; only an enclosed lantern held in hand is dimmed, and its
        // instance ID seeds the flicker so separate lanterns flicker differently.
        if (Snuffs.Count == 0) return 1f;
        var carrier = Carrier(lantern);
        return carrier != null ? Multiplier(carrier, lantern.GetInstanceID()) : 1f;
    }

    /// <summary>
    /// How bright the character's lantern burns: flickering during the warning, dark while out, fading back in while relighting.
    /// </summary>
    public static float Multiplier(Character character, int seed)
    {
        if (!Snuffs.TryGetValue(character, out var snuff)) return 1f;

        var time = Time.time;
        switch (snuff.StageAt(time))
        {
            case Stage.Warning:
                return FlickerCurve.Multiplier(0f, 1f, WarnDepth, UnityEngine.Time.timeAsDouble, seed ^ 625341585);
            case Stage.Out:
                return 0f;
            case Stage.Relighting:
                // Linear fade from 0 to 1: 0.25 s after OutEnds gives 0.25 / 0.5 = 0.5.
                return Mathf.Clamp01((time - snuff.OutEnds) / RelightSeconds);
            default:
                return 1f;
        }
    }

    /// <summary>
    /// Gives back the fuel a carried lantern burns while it is snuffed out.
    /// </summary>
    public static void KeepFuel(Lantern lantern)
    {
        // Only the side with authority over the lantern writes fuel, and only for a lit lantern
        // with fuel left whose carrier is in the dark stage.
        if (Snuffs.Count == 0 || !lantern.lit || lantern.fuel <= 0f ||
            !Peak.Network.NetworkingUtilities.HasAuthority(lantern)) return;
        var carrier = Carrier(lantern);
        if (carrier == null || !IsOut(carrier) || !lantern.item.HasData(DataEntryKey.Fuel)) return;

        // Adds back the frame's time, capped at the starting fuel: 3.99 of 4 with deltaTime 0.02
        // becomes 4, not 4.01.
        CarriedLights.WriteHeld(lantern, Mathf.Min(lantern.startingFuel, lantern.fuel + Time.deltaTime));
    }

    private static void Start(Character target, float warnSeconds, float darkSeconds)
    {
        // A new snuff on the same character replaces the old one after silently restoring its
        // flame; negative times are clamped to zero.
        if (Snuffs.TryGetValue(target, out var existing)) Relight(target, existing, false);

        Snuffs[target] = new Snuff(Time.time, Mathf.Max(0f, warnSeconds), Mathf.Max(0f, darkSeconds));
    }

    private static void GoOut(Character character, Snuff snuff)
    {
        // The sound comes from the held lantern or else the stowed one, but only a held lit
        // lantern has its flame stopped.
        var lantern = HeldLantern(character) ?? StowedLanterns.LanternOf(character);
        if (lantern != null && lantern.snuffSFX != null)
        {
            lantern.snuffSFX.Play(character.Center);
        }

        StopFlame(character, snuff);
    }

    /// <summary>
    /// Stops the flame of the lantern in hand, restarting the one stopped before if the character switched lanterns.
    /// </summary>
    private static void StopFlame(Character character, Snuff snuff)
    {
        var lantern = HeldLantern(character);
        // The previously stopped lantern gets its particles back before the new one is recorded;
        // PlayFlame ignores null and unlit lanterns.
        if (lantern == null || lantern == snuff.Flame) return;

        PlayFlame(snuff.Flame);
        snuff.Flame = lantern;

        // Fire particles stop emitting and fade out, while light particles are cleared at once.
        if (lantern.fireParticle != null) lantern.fireParticle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        if (lantern.lightParticle != null) lantern.lightParticle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private static void Relight(Character character, Snuff snuff, bool sound)
    {
        // CameBack is set even when the flame never went out, which keeps Tick from relighting it
        // later.
        snuff.CameBack = true;
        if (!snuff.WentOut) return;

        PlayFlame(snuff.Flame);
        snuff.Flame = null;

        var lantern = HeldLantern(character) ?? StowedLanterns.LanternOf(character);
        if (sound && lantern != null && lantern.lightSFX != null)
        {
            lantern.lightSFX.Play(character.Center);
        }
    }

    private static void PlayFlame(Lantern lantern)
    {
        // A lantern that is unlit by now stays dark.
        if (lantern == null || !lantern.lit) return;
        if (lantern.fireParticle != null) lantern.fireParticle.Play();
        if (lantern.lightParticle != null) lantern.lightParticle.Play();
    }

    private static Lantern HeldLantern(Character character)
    {
        var item = character.data.currentItem;
        // Only a lit enclosed lantern counts, so an unlit one in hand is left alone.
        return item != null && Lights.IsEnclosedLantern(item, out var lantern) && lantern.lit ? lantern : null;
    }

    private static void OnEvent(object[] payload, int sender)
    {
        // Malformed payloads and view IDs that match no character are dropped silently.
        if (!SnuffCodec.TryUnpack(payload, out var viewId, out var warnSeconds, out var darkSeconds)) return;

        var view = Photon.Pun.PhotonView.Find(viewId);
        var character = view != null ? view.GetComponent<Character>() : null;
        if (character == null) return;

        // Both times at or below zero mean an end, as End sends; anything else starts or replaces
        // a snuff through Start.
        if (SnuffCodec.IsEnd(warnSeconds, darkSeconds))
        {
            if (Snuffs.TryGetValue(character, out var snuff))
            {
                Relight(character, snuff, snuff.WentOut && !snuff.CameBack);
                Snuffs.Remove(character);
            }

            return;
        }

        Start(character, warnSeconds, darkSeconds);
    }

    internal static string Describe()
    {
        if (Snuffs.Count == 0) return "no snuff";

        var parts = new List<string>();
        foreach (var (target, snuff) in Snuffs)
        {
            if (target != null)
            {
                parts.Add($"{target.characterName} {snuff.StageAt(Time.time)}");
            }
        }

        return "snuff: " + string.Join(", ", parts);
    }
}
