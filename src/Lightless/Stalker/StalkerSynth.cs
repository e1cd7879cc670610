namespace Lightless.Stalker;

using System;

/// <summary>
/// The stalker's sounds, written as samples.
///
/// Every sample below is computed from a seed with plain arithmetic, so the sound
/// on your machine is the one on every other. Mono float, 44.1 kHz.
/// </summary>
internal static class StalkerSynth
{
    /// <summary>
    /// Every duration below becomes a sample count at this rate, e.g. 0.75 s is 33075 samples.
    /// </summary>
    public const int SampleRate = 44100;

    /// <summary>
    /// Seconds. Every drone tone is snapped to eighths of a hertz, so each completes
    /// whole cycles over this length and the loop joins.
    /// </summary>
    public const float DroneSeconds = 8f;

    /// <summary>
    /// StepSeconds and ClawSeconds are also read as the plain levels 0.75 and 0.6 in the drone,
    /// sting, whistle, thud, grind, scrape, hiss, puff and saw code, so changing either alters
    /// those sounds too.
    /// </summary>
    public const float StepSeconds = 0.75f;
    public const float HissSeconds = 3f;
    public const float ScreamSeconds = 3.2f;
    public const float PuffSeconds = 1.2f;
    public const float ClawSeconds = 0.6f;

    /// <summary>The level every sound is normalized to.</summary>
    private const float Peak = 0.85f;

    /// <summary>
    /// Every phase step below is Tau * hz / SampleRate radians per sample.
    /// </summary>
    private const float Tau = MathF.PI * 2f;

    /// <summary>
    /// The detection note: a 1.5 s blast and a 0.55 s second one 2% higher,
    /// low-passed and echoed.
    /// </summary>
    public static float[] Whistle(int seed)
    {
        // All draws come from this one generator, so their order defines the sound; adding,
        // removing or moving a draw changes everything after it.
        var random = new Random(seed);

        // Base pitch is 1180 to 1300 Hz, and the second blast sits 2% above it, e.g. 1200 becomes
        // 1224 Hz.
        var pitch = 1180f + ((float)random.NextDouble() * 120f);

        // The blasts end by 2.4 s, and the rest of the 5.5 s holds the echo tails.
        var samples = new float[(int)(5.5 * SampleRate)];
        Blast(samples, 0.1f, 1.5f, pitch, random);
        Blast(samples, 1.85f, 0.55f, pitch * 1.02f, random);

        LowPass(samples, 2400f);
        // Repeats every 0.33 s at 0.42, 0.18, 0.074, 0.031 and 0.013 of the dry level.
        Echo(samples, 0.33f, 0.42f, 5);
        // This runs over the first echo's output, so it repeats those copies as well.
        Echo(samples, 0.71f, 0.25f, 3);

        return Finish(samples, fadeIn: 0.004f, fadeOut: ClawSeconds);
    }

    /// <summary>
    /// The drone: 55 Hz and a slightly detuned copy, a fifth above, two harmonics,
    /// all under a slow volume wobble.
    /// </summary>
    public static float[] Drone()
    {
        // Cycles per second, snapped to eighths so every tone completes whole
        // cycles over the loop.
        static float Cycles(float hz) => MathF.Round(hz * 8f) / 8f;

        // 352800 samples.
        var count = (int)(DroneSeconds * SampleRate);
        var samples = new float[count];
        // 55, 55.25, 82.5 and 0.25 Hz are already eighths, giving 440, 442, 660 and 2 cycles per
        // loop; the harmonics of a stay whole too.
        var a = Cycles(55f);
        var b = Cycles(55.25f);
        var c = Cycles(82.5f);
        var wobble = Cycles(0.25f);

        for (var i = 0; i < count; i++)
        {
            var t = i / (float)SampleRate;
            // The level swings between 0.5 and 1.0, twice per loop.
            var volume = StepSeconds + (0.25f * MathF.Sin(Tau * wobble * t));
            var tone = MathF.Sin(Tau * a * t)
                + (0.8f * MathF.Sin(Tau * b * t))
                + (0.45f * MathF.Sin(Tau * c * t))
                + (0.2f * MathF.Sin(Tau * a * 2f * t))
                + (0.08f * MathF.Sin(Tau * a * 3f * t));

            samples[i] = volume * tone;
        }

        // No fades, since either would dip the loop seam.
        return Finish(samples, fadeIn: 0f, fadeOut: 0f);
    }

    /// <summary>
    /// The hunt sting: four saws, each with its own slow wobble, a vibrato that
    /// widens, and a burst of noise at the onset.
    /// </summary>
    public static float[] Sting(int seed)
    {
        var random = new Random(seed);
        var samples = new float[(int)(1.4 * SampleRate)];

        float[] frequencies = [1318.5f, 1396.9f, 1480f, 2093f];
        float[] levels = [1f, 0.9f, StepSeconds, 0.45f];
        var wobblePhase = new double[frequencies.Length];
        var sawPhase = new double[frequencies.Length];
        var wobbleRate = new float[frequencies.Length];
        for (var j = 0; j < frequencies.Length; j++)
        {
            // Random start phases keep the four wobbles from moving in step.
            wobblePhase[j] = random.NextDouble() * Tau;
            // Wobble rates of 6.5 to 8 Hz.
            wobbleRate[j] = 6.5f + ((float)random.NextDouble() * 1.5f);
        }

        var slap = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (float)SampleRate;

            // 12 ms onset, a quick dip, then a 0.55 s decay.
            var envelope = MathF.Min(1f, t / 0.012f)
                * ((0.35f + (0.65f * MathF.Exp(-t / 0.18f))) * MathF.Exp(-t / 0.55f));

            // Vibrato widens to 3.5% over the first 0.35 s.
            var vibrato = 1f + (0.035f * Math.Min(1f, t / 0.35f));

            // Each tone wobbles by 1.2% at its own rate.
            float sum = 0f;
            for (var j = 0; j < frequencies.Length; j++)
            {
                var wobble = 1f + (0.012f * (float)Math.Sin(wobblePhase[j] + (Tau * wobbleRate[j] * t)));
                var hz = frequencies[j] * vibrato * wobble;
                // Phase is accumulated per sample rather than taken as hz * t, so the moving pitch
                // stays continuous.
                sawPhase[j] += Tau * hz / SampleRate;
                sum += levels[j] * Saw(sawPhase[j]);
            }

            // Smoothed noise, loud at the onset.
            slap += 0.35f * ((float)random.NextDouble() * 2f - 1f - slap);
            // Noise level is 0.62 at the onset and settles toward 0.12.
            var noise = 0.5f * MathF.Exp(-t / 0.08f) + 0.12f;
            samples[i] = envelope * (sum + (noise * slap));
        }

        LowPass(samples, 7000f);
        return Finish(samples, fadeIn: 0.002f, fadeOut: 0.3f);
    }

    /// <summary>
    /// One footstep: two thuds, gravel under the second and sometimes a creak.
    /// </summary>
    public static float[] Step(int seed)
    {
        var random = new Random(seed);
        // The creak ends by about 0.55 s, leaving room for the 80 ms fade; the second thud's tail
        // is cut at the buffer end.
        var samples = new float[(int)(StepSeconds * SampleRate)];

        // A step is two beats, not one: a snap as the heel lands and the heavier
        // thud a few frames later. One stroke read as a single drum hit - the
        // cadence had no feet in it.
        var second = 0.1f + (0.06f * (float)random.NextDouble());
        Thud(samples, random, start: 0.01f, pitch: 48f + (14f * (float)random.NextDouble()),
            decay: 0.09f, gain: 1f);

        Thud(samples, random, start: second,
            pitch: 38f + (12f * (float)random.NextDouble()),
            decay: 0.13f, gain: 0.55f + (0.2f * (float)random.NextDouble()));

        // Gravel under the second beat, rolling a touch over its end.
        Grind(samples, random, start: 0.02f,
            end: second + 0.12f + (0.1f * (float)random.NextDouble()),
            gain: 0.3f);

        // Sometimes: a floorboard or a beam giving way a few frames later.
        if (random.NextDouble() < 0.5)
        {
            // The creak starts 0.05 to 0.15 s after the second beat and lasts 0.14 to 0.24 s.
            Creak(samples, random, start: second + 0.05f + (0.1f * (float)random.NextDouble()),
                seconds: 0.14f + (0.1f * (float)random.NextDouble()),
                gain: 0.18f);
        }

        LowPass(samples, 1600f);
        return Finish(samples, fadeIn: 0.003f, fadeOut: 0.08f);
    }

    /// <summary>
    /// Claws on stone: a few high ticks, then a bandpassed scrape. Heavy adds a
    /// landing thud and scattered lower ticks.
    /// </summary>
    public static float[] Claw(int seed, bool heavy)
    {
        var random = new Random(seed);
        var samples = new float[(int)(ClawSeconds * SampleRate)];

        // Next(n) returns 0 to n-1, so light gives 2 or 3 ticks and heavy gives 3 to 5.
        var count = heavy ? 3 + random.Next(3) : 2 + random.Next(2);
        var at = 0.004f;
        for (var i = 0; i < count; i++)
        {
            Click(samples, random,
                start: at,
                frequency: 3000f + (3000f * (float)random.NextDouble()),
                decay: 0.004f,
                gain: 0.7f + (0.3f * (float)random.NextDouble()));
            // Ticks fall 12 to 32 ms apart, and the scrape begins where they end.
            at += 0.012f + (0.02f * (float)random.NextDouble());
        }

        var scrape = heavy ? 0.15f + (0.12f * (float)random.NextDouble())
            : 0.08f + (0.08f * (float)random.NextDouble());
        Scrape(samples, random, start: at, seconds: scrape,
            frequency: heavy ? 1100f + (600f * (float)random.NextDouble())
                : 1600f + (900f * (float)random.NextDouble()),
            gain: heavy ? 0.9f : ClawSeconds);

        if (heavy)
        {
            // The landing, then dry finger ticks as the claws find a grip.
            Thud(samples, random, start: 0.002f,
                pitch: 80f + (20f * (float)random.NextDouble()), decay: 0.04f, gain: 0.5f);
            // The landing thud is drawn only after the scrape although it plays at 2 ms; moving
            // its draws would change every heavy claw.
            var gripTicks = 3 + random.Next(4);
            for (var i = 0; i < gripTicks; i++)
            {
                // Ticks fall from mid-scrape to 0.15 s later and may run past its end.
                var tick = at + (scrape * 0.5f) + (0.15f * (float)random.NextDouble());
                Click(samples, random, start: tick,
                    frequency: 800f + (1200f * (float)random.NextDouble()), decay: 0.006f,
                    gain: 0.15f + (0.2f * (float)random.NextDouble()));
            }
        }

        LowPass(samples, 9000f);
        return Finish(samples, fadeIn: 0.001f, fadeOut: 0.05f);
    }

    /// <summary>
    /// A short tick: a decaying burst of noise through a bandpass at
    /// <paramref name="frequency"/>.
    /// </summary>
    private static void Click(
        float[] samples,
        Random random,
        float start,
        float frequency,
        float decay,
        float gain)
    {
        // A start past the buffer end gives a negative count and writes nothing; Scrape, Thud,
        // Grind and Creak behave the same way.
        var first = (int)(start * SampleRate);
        // The burst lasts eight decay times, where the envelope is near e^-8; e.g. decay 0.004 s
        // gives 1411 samples.
        var count = Math.Min(samples.Length - first, (int)(decay * 8f * SampleRate));
        var band = new Band(frequency, 4f);
        for (var i = 0; i < count; i++)
        {
            var elapsed = (i / (float)SampleRate) / decay;
            var envelope = MathF.Exp(-elapsed);
            samples[first + i] +=
                gain * 6f * band.Process(envelope * ((float)random.NextDouble() * 2f - 1f));
        }
    }

    /// <summary>
    /// Noise through a bandpass, with a squeal level picked again every few
    /// milliseconds.
    /// </summary>
    private static void Scrape(
        float[] samples,
        Random random,
        float start,
        float seconds,
        float frequency,
        float gain)
    {
        var first = (int)(start * SampleRate);
        var count = Math.Min(samples.Length - first, (int)(seconds * SampleRate));
        var band = new Band(frequency, 1.8f);

        var squeal = 0f;
        // until starts at zero, so the first sample picks a squeal level.
        var until = 0f;
        for (var i = 0; i < count; i++)
        {
            var progress = i / (float)count;
            until -= 1f / SampleRate;
            if (until <= 0f)
            {
                // A new level between 0.4 and 1.0 is picked every 3.3 to 6.7 ms.
                until = 1f / (150f + (150f * (float)random.NextDouble()));
                squeal = 0.4f + (ClawSeconds * (float)random.NextDouble());
            }

            // Over a 6.7 ms hold the level falls to about 86%.
            squeal *= 0.9995f;

            var envelope = MathF.Min(1f, progress / 0.1f) * (1f - progress) * squeal;
            samples[first + i] +=
                gain * envelope * 4f * band.Process((float)random.NextDouble() * 2f - 1f);
        }
    }

    /// <summary>
    /// The ambient hiss under everything: high-passed noise with a slow breathing
    /// swell, and rare bandpassed sparks.
    /// </summary>
    public static float[] Hiss(int seed)
    {
        var random = new Random(seed);

        // 0.25 s of extra tail, blended back over the start so the loop joins.
        var usable = (int)(HissSeconds * SampleRate);
        // This wrap must stay shorter than usable.
        var wrap = (int)(0.25 * SampleRate);
        var source = new float[usable + wrap];

        var pinkish = 0f;

        // One-pole at 2.5 kHz; the hiss is what lies above it.
        var cutoff = 1f - MathF.Exp(-Tau * 2500f / SampleRate);
        // Breathing rate is 0.7 to 1.2 Hz.
        var breath = 0.7f + (0.5f * (float)random.NextDouble());
        var breathPhase = (float)random.NextDouble() * Tau;
        var quiet = new Band(4200f, 3f);
        var hot = new Band(900f, 4f);
        var hotLevel = 0f;
        var quietLevel = 0f;
        for (var i = 0; i < source.Length; i++)
        {
            var t = i / (float)SampleRate;
            var white = (float)random.NextDouble() * 2f - 1f;
            pinkish += cutoff * (white - pinkish);

            // Only the first sine is scaled by the second, so swell stays within 0.3 to 1.0.
            var swell = 0.65f + (0.35f * MathF.Sin(breathPhase + (Tau * breath * t)))
                * (0.7f + (0.3f * MathF.Sin(19.477875f * breath * t)));

            // About thirty quiet sparks a second, and three hot ones.
            if (random.NextDouble() < 30.0 / SampleRate)
            {
                // Quiet sparks start at 0.6 to 1.0, hot ones at 0.7 to 1.0.
                quietLevel = ClawSeconds + (0.4f * (float)random.NextDouble());
            }

            if (random.NextDouble() < 3.0 / SampleRate)
            {
                hotLevel = 0.7f + (0.3f * (float)random.NextDouble());
            }

            // Quiet sparks fall to 1/e in about 25 samples (0.6 ms), hot ones in about 125 samples
            // (2.8 ms).
            quietLevel *= 0.96f;
            hotLevel *= 0.992f;
            var quietSpark = quiet.Process(quietLevel * ((float)random.NextDouble() * 2f - 1f));
            var hotSpark = hot.Process(hotLevel * ((float)random.NextDouble() * 2f - 1f));

            source[i] = (0.45f * swell * (white - pinkish))
                + (2.2f * quietSpark)
                + (1.6f * hotSpark);
        }

        var samples = new float[usable];
        Array.Copy(source, samples, usable);
        // Sample 0 takes source[usable], which follows sample usable-1 unbroken, and by i = wrap
        // it has become source[wrap], so both joins are continuous.
        for (var i = 0; i < wrap; i++)
        {
            var blend = i / (float)wrap;
            samples[i] = (source[i] * blend) + (source[usable + i] * (1f - blend));
        }

        return Finish(samples, fadeIn: 0f, fadeOut: 0f);
    }

    /// <summary>
    /// The chase scream: a saw gliding down from about 600 Hz with a flutter,
    /// through three bandpasses and a closing low-pass, then a short echo.
    /// </summary>
    public static float[] Scream(int seed)
    {
        var random = new Random(seed);
        // Only the first 2.4 s is synthesized; the silent 0.8 s after it holds echo repeats at
        // 0.37 and 0.74 s.
        var samples = new float[(int)(ScreamSeconds * SampleRate)];

        var root = 560f + (80f * (float)random.NextDouble());
        var glideTo = 170f + (40f * (float)random.NextDouble());
        var flutter = 5.5f + (1.5f * (float)random.NextDouble());

        // Bandpasses at 0.8, 1.2 and 2.6 kHz with Q 5, 6, 8 and gains 1, 0.7, 0.35.
        var bands = new[] { new Band(800f, 5f), new Band(1200f, 6f), new Band(2600f, 8f) };
        float[] bandGains = [1f, 0.7f, 0.35f];

        var usable = (int)(2.4 * SampleRate);
        var phase = 0d;
        var tooth = 0f;
        var dust = 0f;
        for (var i = 0; i < usable; i++)
        {
            var t = i / (float)SampleRate;

            // Glide from the root down to glideTo, with a slight flutter.
            var progress = t / (usable / (float)SampleRate);
            // The glide is exponential, so 600 to 190 Hz passes about 338 Hz halfway.
            var hz = root * MathF.Pow(glideTo / root, progress)
                * (1f + 0.03f * MathF.Sin(Tau * flutter * t));
            phase += Tau * hz / SampleRate;

            tooth += 0.3f * ((float)random.NextDouble() * 2f - 1f - tooth);
            var sharp = Saw(phase) + (0.35f * tooth);

            var bite = 0f;
            for (var j = 0; j < bands.Length; j++)
            {
                // Each of the three Bands keeps its own history, so sharing one instance would mix
                // their states.
                bite += bandGains[j] * bands[j].Process(sharp);
            }

            // Envelope has a 40 ms attack, a 1.1 s decay, and a 0.25 s ramp reaching zero exactly
            // at 2.4 s.
            var envelope = MathF.Min(1f, t / 0.04f) * MathF.Exp(-t / 1.1f)
                * Math.Min(1f, ((usable / (float)SampleRate) - t) / 0.25f);

            // A low-pass closing from 6 kHz to 900 Hz.
            var cut = 6000f * MathF.Pow(0.15f, progress);
            // 6000 × 0.15 gives 900 Hz at the end; the cutoff moves, so the coefficient is
            // recomputed every sample.
            var keep = 1f - MathF.Exp(-Tau * cut / SampleRate);

            dust += keep * (bite - dust);
            samples[i] = envelope * dust * 4f;
        }

        // Echo repeats the dry scream, so the second repeat is 0.09 of it, not an echo of an echo.
        Echo(samples, 0.37f, 0.3f, 2);

        return Finish(samples, fadeIn: 0.004f, fadeOut: 0.3f);
    }

    /// <summary>
    /// A breath: noise through a one-pole low-pass closing from 2.5 kHz to 300 Hz,
    /// over a soft thud.
    /// </summary>
    public static float[] Puff(int seed)
    {
        var random = new Random(seed);
        var samples = new float[(int)(PuffSeconds * SampleRate)];

        var gate = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (float)SampleRate;
            // Cutoff is 2500 Hz at t = 0 and about 480 Hz at 0.3 s, settling at 300.
            var cutoff = 300f + (2200f * MathF.Exp(-t / 0.12f));
            var keep = 1f - MathF.Exp(-Tau * cutoff / SampleRate);

            gate += keep * ((float)random.NextDouble() * 2f - 1f - gate);
            // Envelope has a 20 ms attack, then falls under 0.5% by the 1.2 s end.
            var envelope = MathF.Min(1f, t / 0.02f) * MathF.Exp(-t / 0.22f);
            samples[i] = envelope * gate * 3f;
        }

        Thud(samples, random, start: 0.005f, pitch: 70f, decay: 0.1f, gain: ClawSeconds);
        return Finish(samples, fadeIn: 0.002f, fadeOut: 0.2f);
    }

    /// <summary>One footfall: a sine dropping in pitch under low-passed noise.</summary>
    private static void Thud(
        float[] samples,
        Random random,
        float start,
        float pitch,
        float decay,
        float gain)
    {
        var first = (int)(start * SampleRate);
        // The thud lasts seven decay times, e.g. decay 0.09 s gives 0.63 s.
        var count = Math.Min(samples.Length - first, (int)(decay * 7f * SampleRate));

        var phase = 0d;
        var v1 = 0f;
        var v2 = 0f;

        var cutoff = 1f - MathF.Exp(-Tau * 180f / SampleRate);
        for (var i = 0; i < count; i++)
        {
            var t = i / (float)SampleRate;

            // Pitch sinks to 60% within about 0.1 s, e.g. 48 Hz ends near 28.8 Hz.
            var hz = pitch * (ClawSeconds + (0.4f * MathF.Exp(-t / 0.04f)));
            phase += Tau * hz / SampleRate;

            // Noise through two one-pole low-passes.
            v1 += cutoff * ((float)random.NextDouble() * 2f - 1f - v1);
            v2 += cutoff * (v1 - v2);

            var envelope = (1f - MathF.Exp(-t / 0.006f)) * MathF.Exp(-t / decay);
            samples[first + i] += gain * envelope * ((float)Math.Sin(phase) + (6f * v2));
        }
    }

    /// <summary>Stone underfoot: noise through a bandpass, under a half sine and a slow random swell.</summary>
    private static void Grind(
        float[] samples,
        Random random,
        float start,
        float end,
        float gain)
    {
        var first = (int)(start * SampleRate);
        // An end before start gives a negative count and writes nothing.
        var count = Math.Min(samples.Length - first, (int)((end - start) * SampleRate));
        // Centre is 500 to 1000 Hz, with Q read from PuffSeconds as 1.2.
        var band = new Band(500f + (500f * (float)random.NextDouble()), PuffSeconds);
        var swell = 0f;
        for (var i = 0; i < count; i++)
        {
            var progress = i / (float)count;
            swell += 0.002f * ((float)random.NextDouble() * 2f - 1f - swell);
            // The (1 - 0.6 · progress) factor tilts the half sine so 40% remains at the end.
            var envelope = MathF.Sin(MathF.PI * progress) * (1f - ClawSeconds * progress)
                * (1f + (40f * swell));
            samples[first + i] += gain * envelope * 3f * band.Process((float)random.NextDouble() * 2f - 1f);
        }
    }

    /// <summary>A floorboard giving way: a speeding train of pulses ringing a narrow bandpass.</summary>
    private static void Creak(
        float[] samples,
        Random random,
        float start,
        float seconds,
        float gain)
    {
        var first = (int)(start * SampleRate);
        var count = Math.Min(samples.Length - first, (int)(seconds * SampleRate));
        // Centre is 320 to 580 Hz at Q 9, narrow enough to ring after each pulse.
        var band = new Band(320f + (260f * (float)random.NextDouble()), 9f);

        var rate = 28f + (14f * (float)random.NextDouble());
        var until = 0f;
        var rung = 0f;
        for (var i = 0; i < count; i++)
        {
            var progress = i / (float)count;
            until -= 1f / SampleRate;
            if (until <= 0f)
            {
                // Pulse rate rises 40% by the end, with each gap jittered ±20%; e.g. rate 35 goes
                // from about 29 ms gaps to about 20 ms.
                until = (0.8f + (0.4f * (float)random.NextDouble())) / (rate * (1f + (0.4f * progress)));
                rung = 1f;
            }

            // Peak also sets this per-sample pulse decay, so changing the output level changes the
            // creak.
            rung *= Peak;
            var envelope = MathF.Sin(MathF.PI * progress);
            samples[first + i] += gain * envelope * 12f * band.Process(rung);
        }
    }

    /// <summary>
    /// Band-limited saw: sine harmonics 1..6 with 1/j weights, scaled by 0.6.
    /// </summary>
    private static float Saw(double phase)
    {
        // The sting's top note, about 2190 Hz after vibrato and wobble, puts partial 6 near 13.2
        // kHz, under the 22.05 kHz Nyquist limit.
        var sum = 0f;
        for (var j = 1; j <= 6; j++)
        {
            sum += (float)Math.Sin(phase * j) / j;
        }

        return sum * ClawSeconds;
    }

    /// <summary>
    /// One whistle note: a tone and a second one 6 Hz above, with a slight flutter,
    /// a droop over its last 0.3 s and a little noise.
    /// </summary>
    private static void Blast(float[] samples, float start, float seconds, float pitch, Random random)
    {
        var first = (int)(start * SampleRate);
        var count = (int)(seconds * SampleRate);
        var tonePhase = 0d;
        var beat = 0d;
        var hiss = 0f;
        // A blast that would overrun the buffer is cut at its end.
        for (var i = 0; i < count && first + i < samples.Length; i++)
        {
            var t = i / (float)SampleRate;
            // 70 ms attack, and the 180 ms release reaches zero exactly at the blast's end.
            var attack = Math.Min(1f, t / 0.07f);
            var release = Math.Min(1f, (seconds - t) / 0.18f);
            var amplitude = attack * release * (Peak + (0.15f * MathF.Sin(1.8f * MathF.PI * t)));

            // Drops 3% over the last 0.3 s.
            var slide = 1f - (0.03f * MathF.Max(0f, (t - (seconds - 0.3f)) / 0.3f));
            var flutter = 1f + (0.004f * MathF.Sin(11f * MathF.PI * t));
            var hz = pitch * slide * flutter;
            tonePhase += Tau * hz / SampleRate;
            // Two oscillators 6 Hz apart beat six times a second.
            beat += Tau * (hz + 6f) / SampleRate;

            hiss += 0.15f * ((float)random.NextDouble() * 2f - 1f - hiss);
            samples[first + i] += amplitude * (ClawSeconds * (float)Math.Sin(tonePhase)
                + (0.4f * (float)Math.Sin(beat)) + (0.25f * hiss));
        }
    }

    /// <summary>Constant-skirt bandpass biquad.</summary>
    private sealed class Band
    {
        private readonly float _b0;
        private readonly float _b2;
        private readonly float _a1;
        private readonly float _a2;
        private float _x1;
        private float _x2;
        private float _y1;
        private float _y2;

        /// <summary>
        /// Each instance keeps its own sample history, so one Band must serve exactly one signal
        /// path.
        /// </summary>
        public Band(float frequency, float q)
        {
            // Cookbook constant-skirt bandpass: y = b0*x + b2*x2 - a1*y1 - a2*y2.
            var omega = Tau * frequency / SampleRate;
            var alpha = MathF.Sin(omega) / (2f * q);
            var scale = 1f + alpha;
            _b0 = alpha / scale;
            _b2 = -alpha / scale;
            _a1 = -2f * MathF.Cos(omega) / scale;
            _a2 = (1f - alpha) / scale;
        }

        public float Process(float x)
        {
            // b1 is zero in this form, so _x1 only waits to become _x2.
            var y = (_b0 * x) + (_b2 * _x2) - (_a1 * _y1) - (_a2 * _y2);
            _x2 = _x1;
            _x1 = x;
            _y2 = _y1;
            _y1 = y;

            return y;
        }
    }

    /// <summary>One-pole low-pass at <paramref name="cutoff"/> Hz.</summary>
    private static void LowPass(float[] samples, float cutoff)
    {
        // Coefficient is 1 - e^(-2π·fc/fs), e.g. about 0.20 at 1600 Hz; held starts at zero.
        var filter = 1f - MathF.Exp(-Tau * cutoff / SampleRate);
        var held = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            held += filter * (samples[i] - held);
            samples[i] = held;
        }
    }

    /// <summary>Adds <paramref name="repeats"/> delayed copies, each quieter by <paramref name="gain"/>.</summary>
    private static void Echo(float[] samples, float delay, float gain, int repeats)
    {
        var shift = (int)(delay * SampleRate);
        // Repeats come from this dry copy, so repeat k is the original times gain^k, and repeats
        // past the end are dropped.
        var copy = (float[])samples.Clone();
        var level = gain;
        for (var step = 1; step <= repeats; step++)
        {
            var start = shift * step;
            for (var i = 0; i + start < samples.Length; i++)
            {
                samples[i + start] += level * copy[i];
            }

            level *= gain;
        }
    }

    /// <summary>
    /// Removes DC and non-finite values, fades both ends, then normalizes to
    /// <see cref="Peak"/>.
    /// </summary>
    private static float[] Finish(float[] samples, float fadeIn, float fadeOut)
    {
        double total = 0;
        foreach (var sample in samples)
        {
            total += sample;
        }

        // Max keeps an empty buffer from dividing by zero; it comes back empty.
        var mean = total / Math.Max(1, samples.Length);

        var rampIn = (int)(fadeIn * SampleRate);
        var rampOut = (int)(fadeOut * SampleRate);
        var peak = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            var value = samples[i] - (float)mean;
            // Non-finite values are zeroed before they can set the peak.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                value = 0f;
            }

            if (rampIn > 0 && i < rampIn)
            {
                value *= i / (float)rampIn;
            }

            // remaining is 0 on the last sample, so a fade-out ends at exactly zero.
            var remaining = samples.Length - 1 - i;
            if (rampOut > 0 && remaining < rampOut)
            {
                value *= remaining / (float)rampOut;
            }

            samples[i] = value;
            peak = Math.Max(peak, Math.Abs(value));
        }

        // An all-zero buffer stays silent rather than dividing by zero.
        if (peak > 0f)
        {
            // Scales the largest magnitude to exactly Peak, so earlier gains shape only the
            // balance, not the final level.
            var gain = Peak / peak;
            for (var i = 0; i < samples.Length; i++)
            {
                samples[i] *= gain;
            }
        }

        return samples;
    }
}
