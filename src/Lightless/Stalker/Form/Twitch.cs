using System;

namespace Lightless.Stalker.Form;

/// <summary>
/// One fit's offset off the posed frames: head turns and spine bends in degrees, shoulder lifts in metres.
/// </summary>
internal readonly struct Twitch
{
    public Twitch(float headYaw, float headPitch, float headRoll,
                  float spinePitch, float spineRoll, float shoulderLiftL, float shoulderLiftR)
    {
        HeadYaw = headYaw;
        HeadPitch = headPitch;
        HeadRoll = headRoll;
        SpinePitch = spinePitch;
        SpineRoll = spineRoll;
        ShoulderLiftL = shoulderLiftL;
        ShoulderLiftR = shoulderLiftR;
    }

    public float HeadYaw { get; }
    public float HeadPitch { get; }
    public float HeadRoll { get; }
    public float SpinePitch { get; }
    public float SpineRoll { get; }
    public float ShoulderLiftL { get; }
    public float ShoulderLiftR { get; }

    /// <summary>
    /// default, so every field is 0.
    /// </summary>
    public static Twitch Zero => default;

    public bool IsZero =>
        HeadYaw == 0 && HeadPitch == 0 && HeadRoll == 0
        && SpinePitch == 0 && SpineRoll == 0
        && ShoulderLiftL == 0 && ShoulderLiftR == 0;

    public static Twitch operator +(Twitch a, Twitch b) => new(
        a.HeadYaw + b.HeadYaw, a.HeadPitch + b.HeadPitch, a.HeadRoll + b.HeadRoll,
        a.SpinePitch + b.SpinePitch, a.SpineRoll + b.SpineRoll,
        a.ShoulderLiftL + b.ShoulderLiftL, a.ShoulderLiftR + b.ShoulderLiftR);

    /// <summary>
    /// Scales degrees and metres alike. Sample uses it for strength and for the burning scale.
    /// </summary>
    public static Twitch operator *(Twitch a, float s) => new(
        a.HeadYaw * s, a.HeadPitch * s, a.HeadRoll * s,
        a.SpinePitch * s, a.SpineRoll * s,
        a.ShoulderLiftL * s, a.ShoulderLiftR * s);
}

/// <summary>
/// The form's small involuntary movements: a head jerk, a glance over the shoulder, a stretch,
/// and a tremor while it burns. Every decision and every curve lives here.
/// Time is cut into slots, and each slot decides from a hash of its number whether a fit happens,
/// when it opens and what kind it is, so the same time always gives the same movement.
/// </summary>
internal static class TwitchRules
{
    /// <summary>
    /// One decision, one fit. A fit opens within the first half of its slot and lasts at most
    /// half a slot, so it has always finished before the next decision.
    /// </summary>
    public const double SlotSeconds = 0.7;
    public const double Duration = 0.35;
    private const double Attack = 0.05;
    private const double DecaySeconds = 0.08;

    /// <summary>
    /// The chance of a fit per 0.7 s slot. On average that is one every 8.75 s moving, 2.8 s still
    /// and 0.875 s burning.
    /// </summary>
    public const float MovingChance = 0.08f;
    public const float StillChance = 0.25f;
    public const float BurningChance = 0.80f;

    /// <summary>Speed is smoothed before it chooses.</summary>
    public const float MovingSpeed = 0.6f;
    /// <summary>
    /// A climbing form counts as moving from 0.3 rather than 0.6.
    /// </summary>
    public const float ClimbingSpeedScale = 0.5f;
    public const float SpeedSmoothing = 0.2f;

    public const float HeadDegrees = 16f;
    public const float SpineDegrees = 6f;
    public const float ShoulderMetres = 0.09f;

    public const float BurningScale = 1.8f;
    public const float TremorDegrees = 2.5f;
    public const float TremorMetres = 0.012f;

    /// <summary>The speed as the pose channel samples it: distance over the frame's own length of time.</summary>
    public static float SmoothSpeed(float previous, float distance, float deltaTime)
    {
        // A zero, negative or non-finite time step, or a non-finite distance, leaves the speed as
        // it was.
        if (!(deltaTime > 0f) || !float.IsFinite(distance) || !float.IsFinite(deltaTime)) return previous;
        var speed = MathF.Max(0f, distance) / deltaTime;
        // Each call closes a fifth of the gap: from 0 toward a steady 1 it reads 0.2, 0.36, 0.49.
        // How fast it settles depends on how often it is called.
        return previous + (speed - previous) * SpeedSmoothing;
    }

    public static TwitchMood Mood(bool burning, bool climbing, float speed)
    {
        // Burning wins over both speed and climbing.
        if (burning) return TwitchMood.Burning;
        var threshold = climbing ? MovingSpeed * ClimbingSpeedScale : MovingSpeed;
        return speed > threshold ? TwitchMood.Moving : TwitchMood.Still;
    }

    /// <summary>The movement the form is in right now. Zero outside a fit unless it burns, which adds a tremor; the result is scaled by the strength.</summary>
    public static Twitch Sample(double time, float strength, TwitchMood mood)
    {
        // !(strength > 0) also catches NaN, and a strength above 1 is capped.
        if (!(strength > 0f) || double.IsNaN(time) || double.IsInfinity(time)) return Twitch.Zero;
        strength = MathF.Min(strength, 1f);
        // Floor, so a negative time lands in the slot below rather than slot 0; into stays within
        // 0..0.7.
        var slot = Math.Floor(time / SlotSeconds);
        var into = time - slot * SlotSeconds;
        var offset = Jerk((long)slot, into, mood);
        // The tremor is added after the 1.8 scale, so that scale does not enlarge it, and it runs
        // between fits too.
        if (mood == TwitchMood.Burning) offset = offset * BurningScale + Tremor(time);
        return offset * strength;
    }

    /// <summary>0 outside the fit, 1 once it has opened, easing out so it does not stop on its nose.</summary>
    public static float Envelope(double since)
    {
        if (since <= 0 || since >= Duration) return 0f;
        if (since < Attack) return (float)(since / Attack);       // climbs over 50 ms
        // floor is the tail's value at Duration, about 0.023. Subtracting it and rescaling brings
        // the curve to exactly 0 there, with no drop. At 0.13 s it reads about 0.35.
        var tail = Math.Exp(-(since - Attack) / DecaySeconds);
        var floor = Math.Exp(-(Duration - Attack) / DecaySeconds);
        return (float)Math.Max(0, (tail - floor) / (1 - floor));
    }

    public static float Chance(TwitchMood mood) => mood switch
    {
        TwitchMood.Still => StillChance,
        TwitchMood.Burning => BurningChance,
        _ => MovingChance,
    };

    private static Twitch Jerk(long slot, double into, TwitchMood mood)
    {
        // Each decision reads its own stream (0 whether, 1 when, 2 kind, 3 sign, 4 size, 5 head
        // pitch), so changing one does not reshuffle the others.
        if (Unit(slot, 0) >= Chance(mood)) return Twitch.Zero;
        // start falls within 0..0.35, so start plus Duration is at most 0.7 and the fit closes
        // inside its slot.
        var start = Unit(slot, 1) * Duration;               // when in the gap the fit opens
        var envelope = Envelope(into - start);
        if (envelope <= 0) return Twitch.Zero;

        var sign = Unit(slot, 3) < 0.5f ? -1f : 1f;
        var amount = (MovingSpeed + 0.4f * Unit(slot, 4)) * envelope;   // 0.6..1.0 at full strength
        var kind = Unit(slot, 2);

        // A kind below 0.45 is a head jerk, 0.45 to 0.80 a glance, and the rest a stretch: about
        // 45, 35 and 20 in a hundred fits.
        if (kind < 0.45f) return new Twitch(                  // a jerk of the head
            sign * HeadDegrees * amount, -4.8f * amount * Unit(slot, 5), sign * 0.7f * HeadDegrees * amount,
            0, 0, 0, 0);
        // A negative sign lifts the left shoulder, a positive one the right.
        if (kind < BurningChance) return new Twitch(          // a glance, over the shoulder
            0, 4f * amount, -sign * 0.45f * HeadDegrees * amount,
            0, sign * 0.4f * SpineDegrees * amount,
            sign < 0 ? ShoulderMetres * amount : 0, sign < 0 ? 0 : ShoulderMetres * amount);
        // a stretch
        return new Twitch(0, 8f * amount, 0, 6f * amount, sign * 0.3f * SpineDegrees * amount,
                          0.045f * amount, 0.045f * amount);
    }

    private static Twitch Tremor(double time)
    {
        const double Hz = 13;
        // Three sines at 13, 17.3 and 21.7 Hz. h drives head pitch and the left shoulder, and v
        // drives head roll and the right shoulder, each pair in step.
        var s = (float)Math.Sin(time * TwoPi * Hz);
        var h = (float)Math.Sin(time * TwoPi * 17.3 + 1.3);
        var v = (float)Math.Sin(time * TwoPi * 21.7 + 2.9);
        return new Twitch(TremorDegrees * s, 1.5f * h, 1.25f * v, 0, 0, TremorMetres * h, TremorMetres * v);
    }

    private const double TwoPi = 2 * Math.PI;

    /// <summary>A hash of slot and stream, as a number from 0 up to 1.</summary>
    private static float Unit(long slot, int stream)
    {
        // Slot and stream are mixed and then scrambled, so neighbouring slots and streams give
        // unrelated values.
        ulong x = unchecked((ulong)(slot * -7046029254386353131L)
                          + (ulong)stream * 15111065706836454659UL + 7146057691288625177UL);
        x = unchecked((x ^ (x >> 30)) * 0xBF58_476D_1CE4_E5B9UL);
        x = unchecked((x ^ (x >> 27)) * 0x94D0_49BB_1331_11EBUL);
        x ^= x >> 31;
        // The top 24 bits over 2^24, exact in a float: from 0 up to, but never reaching, 1.
        return (float)((x >> 40) / 16_777_216.0);
    }
}
