using System.Collections.Generic;
using UnityEngine;

namespace Lightless.Lighting;

/// Gives the faerie lantern a light while it is lit, in multiplayer.
///
/// Strictly additive: anything unfamiliar, including every native lantern, is
/// left completely untouched. Called once per <c>Lantern</c> per frame: the
/// intensity is always recomputed from the lantern's authored state, ramping
/// up from switch-on, so the ramp never compounds on itself;
/// <see cref="Restore"/> puts back what was there.
internal static class FaerieLight
{
    /// <summary>
    /// Used when the lantern's authored lightIntensity is zero or less.
    /// </summary>
    private const float FallbackIntensity = 10f;

    private sealed class Lit
    {
        /// <summary>
        /// Seconds since this lighting began, fed to the ramp.
        /// </summary>
        public float Seconds;

        /// Whether the lit reading was logged for this lighting.
        public bool Logged;

        /// Whether any state was written for this lighting; Restore leaves
        /// untouched lanterns alone instead of writing their current values back.
        public bool Touched;

        /// The intensity before the first write, for Restore.
        public float IntensityBefore;

        /// Whether the light was switched on by this mod rather than by the game.
        public bool ActivatedLight;

        public bool StartedFire;
        public bool StartedLightParticle;
    }

    private static readonly Dictionary<Lantern, Lit> States = new();
    /// <summary>
    /// Destroyed keys are gathered here first, because removing from States while enumerating it
    /// would throw.
    /// </summary>
    private static readonly List<Lantern> GoneScratch = new();

    /// Whether <see cref="Apply"/> drives this lantern's light.
    public static bool Drives(Lantern lantern) =>
        Photon.Pun.PhotonNetwork.InRoom && lantern.lit && lantern.item != null &&
        Lights.IsFaerie(lantern.item);

    /// Puts back what was changed and forgets every lantern.
    public static void Restore()
    {
        foreach (var (lantern, lit) in States)
        {
            // Destroyed lanterns and ones never written to are skipped, so nothing unchanged is
            // written back.
            if (lantern == null || !lit.Touched) continue;

            var light = lantern.lanternLight;
            if (light != null)
            {
                light.intensity = lit.IntensityBefore;
                if (lit.ActivatedLight)
                    light.gameObject.SetActive(false);
            }

            if (lit.StartedFire) StopFlame(lantern.fireParticle);
            if (lit.StartedLightParticle) StopFlame(lantern.lightParticle);
        }

        States.Clear();
        GoneScratch.Clear();
    }

    public static void Apply(Lantern lantern)
    {
        var item = lantern.item;
        var light = lantern.lanternLight;
        // Unlike Drives, this lets an unlit lantern through, so the switch-off branch below can
        // reset its state.
        if (item == null || light == null ||
            !Photon.Pun.PhotonNetwork.InRoom || !Lights.IsFaerie(item))
            return;

        if (!States.TryGetValue(lantern, out var lit))
            lit = NewState(lantern, light);

        if (!lantern.lit)
        {
            // What this lighting changed goes back, so the light it switched on is off again.
            if (lit.Touched) light.intensity = lit.IntensityBefore;
            if (lit.ActivatedLight) light.gameObject.SetActive(false);
            // Next switch-on ramps from zero.
            lit.Seconds = 0f;
            lit.Logged = false;
            // With Touched cleared, the next lighting captures IntensityBefore afresh.
            lit.Touched = false;
            lit.ActivatedLight = false;
            lit.StartedFire = false;
            lit.StartedLightParticle = false;
            return;
        }

        // Logged once per lighting.
        if (!lit.Logged)
        {
            lit.Logged = true;
            Plugin.Log.LogInfo(
                $"Faerie Lantern lit: light active {light.gameObject.activeSelf}, " +
                $"intensity {light.intensity:0.##}, range {light.range:0.##}, " +
                $"lightIntensity {lantern.lightIntensity:0.##}, " +
                $"activeByDefault {lantern.activeByDefault}, kinematic {item.rig.isKinematic}, " +
                $"state {item.itemState}, startingFuel {lantern.startingFuel:0.##}.");
        }

        if (!lit.Touched)
        {
            lit.Touched = true;
            // Captured once per lighting, before the first intensity write.
            lit.IntensityBefore = light.intensity;
        }

        // Switch the light on if the game left it off.
        if (!light.gameObject.activeSelf)
        {
            light.gameObject.SetActive(true);
            lit.ActivatedLight = true;
            // The ramp counts from this switch-on, not from when the lantern was first seen.
            lit.Seconds = 0f;

            // A prewarmed flame can arrive already playing.
            lit.StartedFire |= PlayFlame(lantern.fireParticle);
            lit.StartedLightParticle |= PlayFlame(lantern.lightParticle);
        }

        // Scaled frame time, so the ramp pauses with the game clock.
        lit.Seconds += Time.deltaTime;

        var maximum = lantern.lightIntensity > 0f
            ? lantern.lightIntensity
            : FallbackIntensity;

        // The flicker curve of the stock formula.
        var curve = lantern.lightCurve;
        var hasCurve = curve != null && curve.length > 0;
        // Without a curve, flicker is 0 and hasCurve is false.
        var flicker = hasCurve ? curve.Evaluate(Time.time * lantern.lightSpeed) : 0f;

        light.intensity = FaerieRules.Intensity(
            hasCurve, flicker, maximum, FaerieRules.Ramp(lit.Seconds));
    }

    private static Lit NewState(Lantern lantern, Light light)
    {
        PruneGone();

        var lit = new Lit();

        // A lantern already lit when first seen skips the ramp, so its light is
        // not dimmed.
        if (lantern.lit && light.gameObject.activeSelf)
        {
            lit.Seconds = FaerieRules.RampSeconds;
            // Counted as already logged, so only lightings seen from switch-on are logged.
            lit.Logged = true;
        }

        States.Add(lantern, lit);
        return lit;
    }

    /// Drops the states of destroyed lanterns; swept whenever a new lantern
    /// joins the table, which also bounds it.
    private static void PruneGone()
    {
        foreach (var key in States.Keys)
        {
            // A destroyed Unity object compares equal to null but stays in the dictionary as a
            // key. The ! only quiets nullable analysis.
            if (key == null) GoneScratch.Add(key!);
        }

        foreach (var key in GoneScratch)
            States.Remove(key);

        GoneScratch.Clear();
    }

    /// Whether this frame started it; a flame that was already going is left
    /// alone, so restoring leaves one the game wanted there alone.
    private static bool PlayFlame(ParticleSystem? particles)
    {
        if (particles == null || particles.isPlaying) return false;

        var main = particles.main;
        // Prewarm is turned off so a looping flame starts from its first particle, not as if it
        // had already run a full cycle. The change stays on the system.
        main.prewarm = false;
        particles.Play();
        return true;
    }

    /// Clear rather than Stop: the lantern is already off, so its own emitter
    /// starts the next flame from nothing.
    private static void StopFlame(ParticleSystem? particles)
    {
        if (particles != null)
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
}
