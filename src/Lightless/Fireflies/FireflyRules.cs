using System;

namespace Lightless.Fireflies;

/// <summary>
/// The firefly swarm's rules as pure functions: the visibility gates, the
/// fade, the count, and each particle's wander and blink. They use no Unity
/// types, so they can be tested on their own.
/// </summary>
internal static class FireflyRules
{
    /// <summary>The share of the swarm radius used as its fade band.</summary>
    public const float RangeFadeShare = 0.25f;

    /// <summary>Time constant in seconds of the fade toward a higher value.</summary>
    public const float FadeInSeconds = 0.45f;

    /// <summary>Time constant in seconds of the fade toward a lower value.</summary>
    public const float FadeOutSeconds = 0.3f;

    /// <summary>An almost invisible per-particle colour alpha.</summary>
    public const float Invisible = 0.003f;

    /// <summary>The largest number of fireflies in a swarm.</summary>
    public const int MaxCount = 8;

    /// <summary>Within this distance in metres the near count applies in full.</summary>
    public const float GatherDistance = 5f;

    /// <summary>The lowest glow a blinking firefly falls to.</summary>
    public const float MinGlow = 0.2f;

    /// <summary>The angle past the luggage's edge in degrees: 0 inside or touching, otherwise the angle to its centre less its angular radius asin(radius / distance). With no radius (no luggage) it is the raw angle.</summary>
    public static float AngleOffEdge(float angleToCenter, float distance, float radius)
    {
        // With no luggage the raw angle is used, and a negative angle counts as 0.
        if (radius <= 0f)
        {
            return Math.Max(angleToCenter, 0f);
        }

        // At or inside the luggage radius, radius / distance is at least 1, where asin is
        // undefined or gives 90 degrees, so the result is 0.
        if (distance <= radius)
        {
            return 0f;
        }

        // For example, radius 1 m at 2 m gives asin(0.5) = 30 degrees, so 50 degrees to the centre
        // is 20 degrees off the edge.
        var semi = (float)(Math.Asin(radius / distance) * (180d / Math.PI));
        return Math.Max(angleToCenter - semi, 0f);
    }

    /// <summary>The angle gate, 0..1: 1 up to the full angle, 0 at and past the fade angle, smoothstep between.</summary>
    public static float AngleGate(float angle, float fullAngle, float fadeAngle)
    {
        if (angle <= fullAngle)
        {
            return 1f;
        }

        if (angle >= fadeAngle)
        {
            return 0f;
        }

        // For example, full 20, fade 40 and angle 30 give t = 0.5 and a gate of 0.5. This line is
        // reached only when fadeAngle > fullAngle, so the division is safe.
        return 1f - SmoothStep((angle - fullAngle) / (fadeAngle - fullAngle));
    }

    /// <summary>The radial gate: 1 inside 75% of the range, 0 once it is reached, smoothstep between.</summary>
    public static float DistanceGate(float distance, float range)
    {
        // A range of zero or less always gives 0, which also keeps range - knee from being zero.
        if (range <= 0f || distance >= range)
        {
            return 0f;
        }

        // For example, range 20 gives a knee of 15, and a distance of 17.5 gives t = 0.5 and a
        // gate of 0.5.
        var knee = range * 0.75f;
        if (distance <= knee)
        {
            return 1f;
        }

        return 1f - SmoothStep((distance - knee) / (range - knee));
    }

    /// <summary>The count for a distance: countNear within the gather distance (or when the range is no wider), countFar at and past the range, linear between; both clamped to 0..MaxCount.</summary>
    public static int CountAt(float distance, float range, int countFar, int countNear)
    {
        var far = Math.Min(Math.Max(countFar, 0), MaxCount);
        var near = Math.Min(Math.Max(countNear, 0), MaxCount);

        // A range no wider than the gather distance also keeps range - GatherDistance from being
        // zero or negative.
        if (range <= GatherDistance || distance <= GatherDistance)
        {
            return near;
        }

        if (distance >= range)
        {
            return far;
        }

        // For example, range 25, distance 15, far 2 and near 8 give t = 0.5 and 2 + 6 * 0.5 = 5.
        // At distance 20, t = 0.25 gives 3.5, which rounds to 4.
        var t = (range - distance) / (range - GatherDistance);
        return (int)Math.Round(far + (near - far) * t, MidpointRounding.AwayFromZero);
    }

    /// <summary>The stalker's gate: 0 inside the dark radius, 1 otherwise, and 1 when there is no radius or no distance.</summary>
    public static float StalkerGate(float stalkerDistance, float darkRadius)
    {
        // NaN stands for no stalker distance, and the gate stays open.
        if (darkRadius <= 0f || float.IsNaN(stalkerDistance))
        {
            return 1f;
        }

        // A distance exactly equal to the radius counts as outside.
        return stalkerDistance < darkRadius ? 0f : 1f;
    }

    /// <summary>Overall intensity, 0..1, for one frame: the angle gate times the distance gate times the stalker gate; 0 when the sight is open.</summary>
    public static float Visibility(in FireflySight sight)
    {
        if (sight.Open)
        {
            return 0f;
        }

        var angle = AngleOffEdge(sight.AngleToCenter, sight.Distance, sight.LuggageRadius);
        var angleGate = AngleGate(angle, sight.FullAngle, sight.FadeAngle);
        var distanceGate = DistanceGate(sight.Distance, sight.Range);
        return angleGate * distanceGate * StalkerGate(sight.StalkerDistance, sight.StalkerRadius);
    }

    /// <summary>An exponential step toward the target, with the fade-in time constant going up and the fade-out one going down.</summary>
    public static float Fade(float current, float target, float dt)
    {
        if (dt <= 0f)
        {
            return current;
        }

        var seconds = target > current ? FadeInSeconds : FadeOutSeconds;
        // For example, dt 0.45 while rising gives step = 1 - e^-1, about 0.632, so 0 toward 1
        // reaches about 0.632. The same dt while falling uses 0.3 s and gives about 0.777.
        var step = 1f - (float)Math.Exp(-dt / seconds);
        var next = current + (target - current) * step;

        // Exponential never arrives; settle once within a thousandth.
        return Math.Abs(target - next) < 0.001f ? target : next;
    }

    /// <summary>One particle's wander: an orbit at a seeded direction and speed, a slow radial breath between 0.8 and 1.0 of the orbit, a seeded vertical bob, and a small wobble. The same seed and index give the same path everywhere.</summary>
    public static (float X, float Y, float Z) Wander(double time, int seed, int index,
        float orbitRadius, float rise)
    {
        var direction = Unit(seed, index, 0);
        var speedSeed = Unit(seed, index, 1);
        var phase = Unit(seed, index, 2);
        var drift = Unit(seed, index, 3);
        var breathPhase = Unit(seed, index, 4);

        // Sign and rate are separate draws.
        var spin = direction < 0.5 ? -1d : 1d;
        // 0.18 to 0.40 radians per second.
        var rate = 0.18d + 0.22d * speedSeed;
        var angle = phase * 2d * Math.PI + spin * rate * time;

        // Neighbours differ in rate and phase, so they do not move in lockstep.
        var breath = 0.8d + 0.2d * Math.Sin(time * (0.21d + 0.17d * drift) + breathPhase * 6.283d);
        var radius = orbitRadius * breath;

        // -0.25 .. 1.0 of the rise.
        var up = 0.5d + 0.5d * Math.Sin(time * (0.27d + 0.2d * breathPhase) + speedSeed * 6.283d);
        var vertical = rise * (-0.25d + 1.25d * up);

        // A wobble of up to 0.12 of the orbit radius, added to the breathing radius.
        var wave = 0.12d * orbitRadius * Math.Sin(time * (0.9d + 0.5d * drift) + direction * 6.283d);

        return ((float)(Math.Cos(angle) * (radius + wave)), (float)vertical,
            (float)(Math.Sin(angle) * (radius + wave)));
    }

    /// <summary>One particle's blink: a period of 2.5 to 4.5 s with a seeded phase offset, a cosine pulse eased by a power of 1.6, between MinGlow and 1.</summary>
    public static float Blink(double time, int seed, int index)
    {
        // 2.5 to 4.5 s, because Unit is in [0, 1).
        var period = 2.5d + 2d * Unit(seed, index, 5);
        var offset = Unit(seed, index, 6);
        var cycle = time / period + offset;
        // The fractional part of the cycle, in [0, 1).
        var phase = cycle - Math.Floor(cycle);
        var pulse = 0.5d - 0.5d * Math.Cos(phase * 2d * Math.PI);
        // The pulse is 0 at phase 0 and 1 at phase 0.5. For example, a pulse of 0.5 eases to about
        // 0.33, which is a glow of about 0.46.
        var settled = Math.Pow(pulse, 1.6d);
        return (float)(MinGlow + (1d - MinGlow) * settled);
    }

    /// <summary>3t^2 - 2t^3, clamped to [0, 1].</summary>
    public static float SmoothStep(float t)
    {
        t = Math.Min(Math.Max(t, 0f), 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>An integer hash of the seed, the index and a salt onto [0, 1).</summary>
    private static double Unit(int seed, int index, int salt)
    {
        // Depends only on its three inputs, with no shared state, which is why Wander and Blink
        // give the same path for the same seed and index everywhere.
        var x = (uint)(seed * -1640531535 ^ ((index + 1) * -2048144777) ^ ((salt + 1) * -1028477379));
        x ^= x >> 15;
        x *= 739982445u;
        x ^= x >> 12;
        x *= 695872825u;
        x ^= x >> 15;
        // Dividing by 2^32 maps the whole uint range onto [0, 1).
        return x / 4294967296d;
    }
}

/// <summary>
/// One frame's view of the swarm, every angle in degrees and every distance
/// in metres.
/// </summary>
internal readonly struct FireflySight
{
    public FireflySight(float angleToCenter, float distance, float luggageRadius,
        float stalkerDistance, bool open, float fullAngle, float fadeAngle, float range,
        float stalkerRadius)
    {
        AngleToCenter = angleToCenter;
        Distance = distance;
        LuggageRadius = luggageRadius;
        StalkerDistance = stalkerDistance;
        Open = open;
        FullAngle = fullAngle;
        FadeAngle = fadeAngle;
        Range = range;
        StalkerRadius = stalkerRadius;
    }

    /// <summary>Angle between the view and the direction to the luggage.</summary>
    public float AngleToCenter { get; }

    /// <summary>Player to luggage.</summary>
    public float Distance { get; }

    /// <summary>The luggage's radius; zero or negative when there is no luggage.</summary>
    public float LuggageRadius { get; }

    /// <summary>Distance to the stalker, for the stalker gate.</summary>
    public float StalkerDistance { get; }

    /// <summary>When set, the swarm is not shown at all.</summary>
    public bool Open { get; }

    /// <summary>The angle up to which the angle gate is full.</summary>
    public float FullAngle { get; }

    /// <summary>The angle at and past which the angle gate is 0.</summary>
    public float FadeAngle { get; }

    /// <summary>The outer radius of the distance gate.</summary>
    public float Range { get; }

    /// <summary>The stalker's dark radius; the stalker gate is 0 inside it.</summary>
    public float StalkerRadius { get; }
}
