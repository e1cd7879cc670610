using System;
using System.Collections.Generic;

namespace Lightless.Dread;

/// <summary>
/// Plain-C# sample synthesis for the ambient sounds, kept free of the game API. Every function builds one mono
/// cue at <see cref="SampleRate"/>, with shared fades and normalised to <see cref="TargetPeak"/>.
///
/// Footsteps, pebbles and breath are built from short bandpass filtered noise bursts and shaped noise.
/// Whispers are noise passed through moving vowel formants; moans are a pulsed source of several harmonics
/// through a resonant body, darkened and given a short echo.
/// </summary>
internal static class DreadSynth
{
    /// <summary>The sample rate every cue is built at.</summary>
    public const int SampleRate = 44_100;

    /// <summary>The peak level every cue is normalised to.</summary>
    public const float TargetPeak = 0.85f;

    /// <summary>The shared fades: sounds avoid abrupt starts and endings.</summary>
    private const float FadeInSeconds = 0.008f;
    /// <summary>
    /// Also sets the first pebble burst's start and the thud's pitch-drop time constant, so
    /// changing it reshapes those cues too.
    /// </summary>
    private const float FadeOutSeconds = 0.03f;

    private const float Tau = MathF.PI * 2f;

    /// <summary>One step on stone: two thuds with crunches of grit over them.</summary>
    public static float[] Footstep(int seed)
    {
        // Every random value comes from this one generator in a fixed order, so a seed always
        // yields the same cue. Adding, removing or reordering a draw changes everything drawn
        // after it.
        var rng = new Random(seed);
        // 0.40 s is 17,640 samples; AddThud and AddCrunch clip anything that would run past the
        // end.
        var samples = new float[Samples(0.40f)];
        // Gap between the two contacts, 60 to 110 ms; the second thud and its crunch both start
        // here.
        var step = Range(rng, 0.06f, 0.11f);
        // Foot contact: a short physical noise thump under the slightly lower-pitched scrape.
        AddThud(samples, rng, 0.004f, Range(rng, 95f, 125f), 1f);
        AddThud(samples, rng, step, Range(rng, 110f, 150f), Range(rng, 0.35f, 0.6f));
        AddCrunch(samples, rng, 0.005f, 0.07f, rng.Next(5, 10), 0.35f);
        AddCrunch(samples, rng, step, step + 0.09f, rng.Next(6, 13), 0.45f);
        LowPass(samples, 3_500f);
        return Finish(samples);
    }

    /// <summary>Bursts of grains, each quickening and fading like a pebble settling.</summary>
    public static float[] Pebbles(int seed)
    {
        var rng = new Random(seed);
        var grains = new List<(float At, float Gain, float Frequency, float Q, float Decay, float Knock)>();
        // The upper bound is exclusive, so there are one to three bursts.
        var bursts = rng.Next(1, 4);
        var latestStart = 0f;
        for (var burst = 0; burst < bursts; burst++)
        {
            // The first burst starts at 30 ms. Later bursts start at an absolute 50 to 500 ms, so
            // they can overlap earlier ones.
            var t = burst == 0 ? FadeOutSeconds : Range(rng, 0.05f, 0.50f);
            var gain = burst == 0 ? 1f : Range(rng, 0.35f, 0.70f);
            var interval = Range(rng, 0.12f, 0.24f);
            var decay = Range(rng, 0.55f, 0.75f);
            var frequency = Range(rng, 1_500f, 5_000f);
            var knock = Range(rng, 350f, 700f);
            var count = rng.Next(4, 9);
            // A burst stops early once the shrinking interval reaches 12 ms. With interval 0.12 s
            // and decay 0.55 the intervals run 0.12, 0.066, 0.036, 0.020, 0.011, so only four
            // grains are placed.
            for (var i = 0; i < count && interval > 0.012f; i++)
            {
                grains.Add((t, gain * Range(rng, 0.8f, 1.1f), frequency * Range(rng, 0.9f, 1.15f), Range(rng, 5f, 9f),
                    Range(rng, 0.004f, 0.009f), knock));
                // Tracks the latest grain start, so the buffer covers every grain plus a 0.25 s
                // tail, longer than a click's 60 ms window.
                latestStart = MathF.Max(latestStart, t);
                t += interval * Range(rng, 0.8f, 1.2f);
                interval *= decay;
                gain *= Range(rng, 0.55f, 0.75f);
            }
        }

        var samples = new float[Samples(latestStart + 0.25f)];
        foreach (var g in grains)
        {
            // Clicks draw their noise from the same generator, but only after every grain
            // parameter, so click noise never shifts the grain layout.
            AddClick(samples, rng, g.At, g.Gain, g.Frequency, g.Q, g.Decay, g.Knock);
        }

        LowPass(samples, 7_000f);
        return Finish(samples);
    }

    /// <summary>An inhale, a short pause, then a longer exhale.</summary>
    public static float[] Breath(int seed)
    {
        var rng = new Random(seed);
        const float inhaleStart = 0.05f;
        var inhale = Range(rng, 0.8f, 1.2f);
        // The exhale begins after the inhale plus a 0.1 to 0.3 s pause.
        var exhaleStart = inhaleStart + inhale + Range(rng, 0.1f, 0.3f);
        // The exhale is longer than the inhale.
        var tail = Range(rng, 1.0f, 1.5f);
        // The extra 0.2 s after the exhale is silent, so the final fade never cuts into it.
        var samples = new float[Samples(exhaleStart + tail + 0.2f)];

        // Noise through bandpass bodies, the way mouth and nose shape airflow.
        var body = Bandpass(Range(rng, 1_000f, 1_400f), 2.5f);
        var fricative = Bandpass(Range(rng, 2_400f, 3_000f), 3f);
        var mouth = Bandpass(Range(rng, 600f, 850f), 2f);
        var nose = Bandpass(Range(rng, 1_600f, 2_200f), 2.5f);
        var flutter = new Flutter(rng, 0.05f, 0.15f);
        // lowpass holds a 600 Hz one-pole low-pass of the noise, and subtracting it from the noise
        // leaves the upper part.
        var lowpass = 0f;
        var feed = OnePole(600f);
        for (var i = 0; i < samples.Length; i++)
        {
            var time = i / (float)SampleRate;
            var white = Noise(rng);
            lowpass += feed * (white - lowpass);
            var highpass = white - lowpass;
            // Swell is zero outside 0..1, so each phase sounds only in its own window. Skew 1.4
            // peaks the inhale at about 61% of its length, and 0.6 peaks the exhale at about 32%.
            var inward = Swell((time - inhaleStart) / inhale, 1.4f);
            var outward = Swell((time - exhaleStart) / tail, 0.6f);
            var noiseA = body.Process(white) + 0.7f * fricative.Process(white) + 0.15f * highpass;
            var noiseB = mouth.Process(white) + 0.6f * nose.Process(white) + 0.1f * highpass;
            // Flutter picks a new target every 50 ms with depth 0.15, so the level wanders between
            // roughly 0.85 and 1.15 of the mix.
            samples[i] = flutter.Next() * (0.6f * inward * noiseA + outward * noiseB);
        }

        return Finish(samples);
    }

    /// <summary>
    /// Nonsense syllables of shaped noise: each syllable glides to a vowel's formants, swells and fades,
    /// and the hiss above them changes brightness from syllable to syllable.
    /// </summary>
    public static float[] Whisper(int seed)
    {
        var rng = new Random(seed);
        var speech = Range(rng, 1.4f, 2.2f);

        var glides = new List<(float At, float Transition, float Level, int Vowel, float Lead, float Brightness)>();
        var cursor = 0.08f;
        // Speech is at least 1.4 s, so at least one syllable is always added and glides[0] and
        // glides[^1] exist. The last syllable may start just before the limit and run past it.
        while (cursor < 0.08f + speech)
        {
            var transition = Range(rng, 0.14f, 0.26f);
            var lead = rng.NextDouble() < 0.3 ? Range(rng, 0.06f, 0.11f) : 0f;
            var brightness = rng.NextDouble() < 0.5 ? Range(rng, 4_500f, 6_500f) : Range(rng, 2_500f, 3_500f);
            // About 30% of syllables get a 60 to 110 ms lead-in.
            glides.Add((cursor, transition, Range(rng, 0.5f, 1f), rng.Next(Vowels.Length), lead, brightness));
            cursor += lead + transition + Range(rng, 0f, 0.06f);
        }

        var last = glides[^1];
        // End of the last syllable's rise; the buffer length and the closing edge are measured
        // from here.
        var voiced = last.At + last.Lead + last.Transition;
        var samples = new float[Samples(voiced + 0.15f)];

        // Noise through the resonances of a vowel is what vowels are physically made of.
        var bands = new[] { Bandpass(800f, 4f), Bandpass(1_500f, 6f), Bandpass(2_500f, 8f) };
        var weights = new[] { 1f, 0.7f, 0.5f };
        // Cloned because resonance is changed in place every sample, while Vowels is shared by
        // every call.
        var resonance = (float[])Vowels[glides[0].Vowel].Clone();
        // The formants move slowly toward each syllable's vowel.
        var slope = OnePole(5.305165f);
        var hiss = Bandpass(5_000f, 2f);
        var g = 0;

        for (var i = 0; i < samples.Length; i++)
        {
            var time = i / (float)SampleRate;
            // Only the hiss is retuned when a syllable begins; the formants follow through
            // resonance.
            while (g < glides.Count - 1 && time >= glides[g + 1].At)
            {
                g++;
                hiss.SetBandpass(glides[g].Brightness, 2f);
            }

            var glide = glides[g];
            var target = Vowels[glide.Vowel];

            for (var band = 0; band < bands.Length; band++)
            {
                resonance[band] += slope * (target[band] - resonance[band]);
            }

            // The formant filters are retuned every 32 samples.
            if (i % 32 == 0)
            {
                // Resonance moves slowly, so retuning every 32 samples (about 1,378 times per
                // second) follows it closely. Q values of 4, 6 and 8 match the filters as built
                // above.
                for (var b = 0; b < bands.Length; b++)
                {
                    bands[b].SetBandpass(resonance[b], 4f + 2f * b);
                }
            }

            var source = Noise(rng);
            var radiated = 0f;
            for (var b = 0; b < bands.Length; b++)
            {
                radiated += weights[b] * bands[b].Process(source);
            }

            var whisper = hiss.Process(source);
            // Without a lead-in, persist is zero and the syllable carries no hiss.
            var persist = glide.Lead > 0f ? Swell((time - glide.At) / glide.Lead, 1f) : 0f;
            var lift = Swell((time - glide.At - glide.Lead) / glide.Transition, 1f);
            // Fades in over 150 ms from 0.08 s and out over the 0.3 s before the voiced end,
            // whatever syllable is playing.
            var edges = Ramp((time - 0.08f) / 0.15f) * Ramp((voiced - time) / 0.3f);

            // The formant-shaped noise carries the syllable; the hiss fills the lead-in before it.
            samples[i] = glide.Level * edges * (2.5f * lift * radiated + 0.5f * persist * whisper);
        }

        // A whisper lives above its fundamental: clearing the lowest energy leaves the air.
        HighPass(samples, 400f);
        return Finish(samples);
    }

    /// <summary>
    /// A low tone swells, holds and folds back: several harmonics from two slightly detuned pulse trains,
    /// with a gentle pitch contour and vibrato, mixed with low hiss through a chest resonance, then darkened
    /// and given a short stone echo.
    /// </summary>
    public static float[] Moan(int seed)
    {
        var rng = new Random(seed);
        var open = Range(rng, 1.2f, 1.8f);
        var hold = Range(rng, 1.5f, 2.5f);
        var fold = Range(rng, 2.5f, 3.5f);
        var held = open + hold + fold;
        // 50 ms of silence before the voice; time is shifted back by this amount below.
        var unvoiced = 0.05f;
        // The 1.5 s after the voice holds the echo tail and the filter ring-out.
        var samples = new float[Samples(unvoiced + held + 1.5f)];

        var basePitch = Range(rng, 75f, 130f);
        var wobble = Range(rng, 4.5f, 5.5f);
        var pulseRate = Range(rng, 0.2f, 0.4f);

        var partials = new float[6];
        for (var i = 0; i < partials.Length; i++)
        {
            // Harmonic n gets n^-1.3, give or take 20%: the 2nd is about 0.41 and the 6th about
            // 0.097.
            partials[i] = MathF.Pow(i + 1, -1.3f) * Range(rng, 0.8f, 1.2f);
        }

        var chest = Bandpass(Range(rng, 380f, 550f), 1.5f);
        var hiss = 0f;
        var noiseSlope = OnePole(800f);
        var phase = 0f;
        var phaseB = Range(rng, 0f, Tau);
        var vibrato = 0f;

        for (var i = 0; i < samples.Length; i++)
        {
            var time = i / (float)SampleRate - unvoiced;
            // Outside the voice window the samples stay zero, and the filter and noise state are
            // not advanced.
            if (time < 0f || time > held)
            {
                continue;
            }

            var progress = time / held;
            // Pitch rises from 0.9 to about 1.02 of the base near 42% of the way. From 83% on the
            // sine term stays zero, leaving 0.82 at the end.
            var contour = 0.9f + 0.15f * MathF.Sin(MathF.PI * MathF.Min(progress * 1.2f, 1f)) - 0.08f * progress;
            vibrato += Tau * wobble / SampleRate;
            // Vibrato of ±1.2% fades in between 0.8 s and 1.8 s.
            var vibratoGain = 1f + 0.012f * Clamp01((time - 0.8f) / 1f) * MathF.Sin(vibrato);
            var frequency = basePitch * contour * vibratoGain;
            // Two pulse trains slightly apart in pitch add a slow beating on top of the vibrato.
            phase = Wrap(phase + Tau * frequency / SampleRate);
            // Wrap removes only one period. That is enough because each step is about 0.02 rad
            // even at the highest pitch, and any phase step must stay under 2π.
            phaseB = Wrap(phaseB + Tau * frequency * 1.006f / SampleRate);

            var glottal = 0f;
            for (var harmonic = 0; harmonic < partials.Length; harmonic++)
            {
                glottal += partials[harmonic] * (MathF.Sin((harmonic + 1) * phase) + 0.5f * MathF.Sin((harmonic + 1) * phaseB));
            }

            hiss += noiseSlope * (Noise(rng) - hiss);

            // Strength swells in, holds, folds back out, and pulses slowly throughout.
            var strength = time < open
                ? 0.5f - 0.5f * MathF.Cos(MathF.PI * time / open)
                : time > open + hold
                    ? 0.5f + 0.5f * MathF.Cos(MathF.PI * (time - open - hold) / fold)
                    : 1f;
            // pulseRate is the rate in Hz of a ±10% pulse, 0.2 to 0.4 cycles per second.
            strength *= 1f + 0.1f * MathF.Sin(Tau * pulseRate * time);

            var voiced = glottal + 1.5f * hiss;
            samples[i] = strength * (0.5f * voiced + 1.5f * chest.Process(voiced));
        }

        // Two one-pole passes in series give a steeper second-order roll-off than one.
        LowPass(samples, 900f);
        LowPass(samples, 900f);
        // The echo comes before Finish, so normalisation accounts for the level it adds.
        AddEcho(samples);
        return Finish(samples);
    }

    /// <summary>One foot meeting bare stone: a falling low tone with filtered noise underneath.</summary>
    private static void AddThud(float[] samples, Random rng, float at, float frequency, float gain)
    {
        var start = (int)(at * SampleRate);
        // Clipped to the buffer; a start past the end writes nothing.
        var end = Math.Min(samples.Length, start + Samples(0.35f));
        var feed = OnePole(500f);
        var walker = 0f;
        var held = 0f;
        var slip = 0f;
        for (var i = start; i < end; i++)
        {
            var time = (i - start) / (float)SampleRate;
            // Pitch falls from the given frequency toward 55% of it with a 30 ms time constant.
            slip = Wrap(slip + Tau * frequency * (0.55f + 0.45f * MathF.Exp(-time / FadeOutSeconds)) / SampleRate);
            walker += feed * (Noise(rng) - walker);
            // The noise is low-passed twice at 500 Hz, which leaves it faint; the gain of 8 below
            // brings it back up against the tone.
            held += feed * (walker - held);
            var attack = (1f - MathF.Exp(-time / 0.005f)) * MathF.Exp(-time / 0.045f);
            samples[i] += gain * attack * (0.8f * MathF.Sin(slip) + 8f * held);
        }
    }

    /// <summary>A cluster of hard grit contacts, each a sharp noise transient through its own bandpass.</summary>
    private static void AddCrunch(float[] samples, Random rng, float from, float to, int count, float gain)
    {
        for (var i = 0; i < count; i++)
        {
            var start = (int)(Range(rng, from, to) * SampleRate);
            var decay = Range(rng, 0.0015f, 0.006f);
            var amplitude = 6f * gain * Range(rng, 0.3f, 1f);
            var band = Bandpass(Range(rng, 1_500f, 4_000f), Range(rng, 0.8f, 1.6f));
            // Seven decay constants, by which point the envelope is below 0.1%.
            var end = Math.Min(samples.Length, start + Samples(decay * 7f));
            for (var s = start; s < end; s++)
            {
                var time = (s - start) / (float)SampleRate;
                // A 0.5 ms rise keeps each grain from starting with a step.
                var envelope = (1f - MathF.Exp(-time / 0.0005f)) * MathF.Exp(-time / decay);
                samples[s] += amplitude * band.Process(envelope * Noise(rng));
            }
        }
    }

    /// <summary>One soft grain: a brief shaped noise burst with a shorter pitched body under it.</summary>
    private static void AddClick(float[] samples, Random rng, float at, float gain, float frequency, float q,
        float decay, float knock)
    {
        var start = (int)(at * SampleRate);
        // 60 ms covers five of the knock body's 12 ms decay constants.
        var end = Math.Min(samples.Length, start + Samples(0.06f));
        var band = Bandpass(frequency, q);
        var slip = 0f;
        for (var i = start; i < end; i++)
        {
            var time = (i - start) / (float)SampleRate;
            var attack = 1f - MathF.Exp(-time / 0.0004f);
            var burst = attack * MathF.Exp(-time / decay) * Noise(rng);
            slip = Wrap(slip + Tau * knock / SampleRate);
            var body = attack * MathF.Exp(-time / 0.012f) * MathF.Sin(slip);
            samples[i] += gain * (5f * band.Process(burst) + 0.12f * body);
        }
    }

    /// <summary>Stone's own reflection, shortened and darkened: two short delayed copies, summed on top.</summary>
    private static void AddEcho(float[] samples)
    {
        var echo = new float[samples.Length];
        (float Delay, float Gain)[] taps = [(0.071f, 0.55f), (0.089f, 0.50f)];
        foreach (var (delaySeconds, gain) in taps)
        {
            var offset = Samples(delaySeconds);
            // Each tap is a feedback comb: its output re-enters after the delay through a one-pole
            // darkener, and a gain below one keeps it decaying. 0.071 s is 3,131 samples and 0.089
            // s is 3,924.
            var recirculating = new float[samples.Length];
            var dark = 0f;
            for (var i = 0; i < samples.Length; i++)
            {
                var wet = i >= offset ? recirculating[i - offset] : 0f;
                dark += 0.3f * (wet - dark);
                recirculating[i] = samples[i] + gain * dark;
                // recirculating includes the dry signal, so the dry part reaching samples is 0.35
                // × (0.5 + 0.5). The dry signal rises to 1.35 of its level before Finish rescales
                // it.
                echo[i] += 0.5f * recirculating[i];
            }
        }

        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] += 0.35f * echo[i];
        }
    }

    /// <summary>Removes offset, applies the shared fades, and peak-normalises every cue to the same level.</summary>
    private static float[] Finish(float[] samples)
    {
        // DC-blocking: the breath and the moan can park a little offset in the buffer.
        var heldPrevious = 0f;
        var dcBlocked = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            var current = samples[i];
            // First-order DC blocker; with 0.9995 its corner sits near 3.5 Hz.
            dcBlocked = current - heldPrevious + 0.9995f * dcBlocked;
            heldPrevious = current;
            samples[i] = dcBlocked;
        }

        // Any remaining mean is subtracted below.
        var offset = 0.0;
        for (var i = 0; i < samples.Length; i++)
        {
            offset += samples[i];
        }
        // Max guards the division, although Samples never returns less than one.
        offset /= Math.Max(1, samples.Length);

        var fadeIn = Samples(FadeInSeconds);
        var fadeOut = Samples(FadeOutSeconds);
        var peak = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            // Both ramps reach zero at the ends, so the first and last samples are exactly zero. 8
            // ms is 352 samples and 30 ms is 1,323.
            var fade = Ramp(i / (float)fadeIn) * Ramp((samples.Length - 1 - i) / (float)fadeOut);
            samples[i] = fade * (samples[i] - (float)offset);

            // A non-finite sample becomes silence.
            if (float.IsNaN(samples[i]) || float.IsInfinity(samples[i]))
            {
                samples[i] = 0f;
            }

            peak = MathF.Max(peak, MathF.Abs(samples[i]));
        }

        // An all-zero cue stays silent instead of being divided by zero.
        if (peak > 0f)
        {
            var scale = TargetPeak / peak;
            for (var i = 0; i < samples.Length; i++)
            {
                samples[i] *= scale;
            }
        }

        return samples;
    }

    /// <summary>One-pole low-pass in place — the dullness of air, stone and a distant, muffled source.</summary>
    private static void LowPass(float[] samples, float cutoff)
    {
        var alpha = OnePole(cutoff);
        var previous = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            previous += alpha * (samples[i] - previous);
            samples[i] = previous;
        }
    }

    /// <summary>One-pole high-pass in place.</summary>
    private static void HighPass(float[] samples, float cutoff)
    {
        var alpha = OnePole(cutoff);
        var low = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            low += alpha * (samples[i] - low);
            // Subtracting the running low-pass leaves the highs.
            samples[i] -= low;
        }
    }

    /// <summary>Rising and falling arch over a normalised interval, where skew above one brings the peak later.</summary>
    private static float Swell(float u, float skew)
    {
        if (u <= 0f || u >= 1f)
        {
            return 0f;
        }

        // The peak falls where u^skew is 0.5: u is about 0.61 for skew 1.4, 0.5 for 1, and 0.32
        // for 0.6.
        var shape = MathF.Sin(MathF.PI * MathF.Pow(u, skew));
        return shape * shape;
    }

    /// <summary>Eased edge from zero to one over the unit interval, the shared shape of fade and attack.</summary>
    private static float Ramp(float u)
    {
        if (u <= 0f)
        {
            return 0f;
        }

        return u >= 1f ? 1f : 0.5f - 0.5f * MathF.Cos(MathF.PI * u);
    }

    /// <summary>The coefficient of a first-order filter with the given cutoff.</summary>
    private static float OnePole(float cutoff) => 1f - MathF.Exp(-Tau * cutoff / SampleRate);

    /// <summary>
    /// Vowel formant targets, in filter position order. Nonsense syllables carry no meaning.
    /// </summary>
    private static readonly float[][] Vowels =
    [
        [850f, 1_250f, 2_600f],
        [550f, 1_900f, 2_600f],
        [350f, 2_300f, 3_000f],
        [550f, 950f, 2_500f],
        [400f, 900f, 2_400f]
    ];

    private static Biquad Bandpass(float frequency, float q)
    {
        var filter = new Biquad();
        filter.SetBandpass(frequency, q);
        return filter;
    }

    /// <summary>Coefficient by RBJ's constant 0 db-gain bandpass. `Q` sets how sharp the resonant body is.</summary>
    private sealed class Biquad
    {
        private float _b0;
        private float _b2;
        private float _a1;
        private float _a2;
        private float _x1;
        private float _x2;
        private float _y1;
        private float _y2;

        public void SetBandpass(float frequency, float q)
        {
            // Capped at 0.45 × SampleRate (19,845 Hz), which keeps omega below π.
            var omega = Tau * MathF.Min(frequency, SampleRate * 0.45f) / SampleRate;
            var alpha = MathF.Sin(omega) / (2f * q);
            var a0 = 1f + alpha;
            _b0 = alpha / a0;
            _b2 = -alpha / a0;
            _a1 = -2f * MathF.Cos(omega) / a0;
            _a2 = (1f - alpha) / a0;
        }

        public float Process(float x)
        {
            // The b1 term of this bandpass is zero, so it is left out.
            var y = _b0 * x + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            _x2 = _x1;
            _x1 = x;
            _y2 = _y1;
            _y1 = y;
            return y;
        }
    }

    // Shared helpers.

    private static int Samples(float seconds) => Math.Max(1, (int)(seconds * SampleRate));

    /// <summary>
    /// Uniform in [-1, 1).
    /// </summary>
    private static float Noise(Random rng) => (float)(rng.NextDouble() * 2.0 - 1.0);

    private static float Range(Random rng, float min, float max) =>
        min + (float)rng.NextDouble() * (max - min);

    private static float Clamp01(float value) =>
        value < 0f ? 0f : value > 1f ? 1f : value;

    /// <summary>Wraps a running phase back below 2π after each period.</summary>
    private static float Wrap(float phase) => phase >= Tau ? phase - Tau : phase;

    /// <summary>
    /// A slow random wobble in level: a new random target every step, approached through a one-pole smoother.
    /// </summary>
    private sealed class Flutter
    {
        private readonly Random _rng;
        private readonly float _depth;
        private readonly int _stepSamples;
        private readonly float _coefficient;
        private int _count;
        private float _target;
        private float _value;

        public Flutter(Random rng, float step, float depth)
        {
            _rng = rng;
            _depth = depth;
            _stepSamples = Samples(step);
            // With this cutoff, the smoother's time constant equals the step length.
            _coefficient = OnePole(1f / (Tau * step));
        }

        public float Next()
        {
            // The count starts at zero, so the first call picks a target. After that, a new target
            // comes every stepSamples + 1 calls.
            if (_count-- <= 0)
            {
                _count = _stepSamples;
                _target = Noise(_rng);
            }

            _value += _coefficient * (_target - _value);
            // _value starts at zero, so the level starts at exactly 1.
            return 1f + _depth * _value;
        }
    }
}
