namespace Lightless.Stalker.Mind;

using System;
using System.Numerics;

/// <summary>
/// What a character can see: facing and line of sight.
/// </summary>
internal static class Awareness
{
    /// <summary>How far off a character's facing a point can be and still be seen.</summary>
    public const float SeeAngle = 80f;

    /// <summary>How directly a target must look at her head to count as seeing her.</summary>
    public const float SeenAngle = 30f;

    /// <summary>How directly a character must look at her to notice her.</summary>
    public const float NoticeAngle = 25f;

    public const float NoticeDistance = 30f;

    /// <summary>
    /// Angle between two directions, in degrees. Zero for a zero vector.
    /// </summary>
    public static float Angle(Vector3 from, Vector3 to)
    {
        // A single root of the product of squared lengths gives |from|·|to|.
        var scale = MathF.Sqrt(from.LengthSquared() * to.LengthSquared());
        // For a zero vector the result is 0, which passes every angle test as a direct look.
        if (scale < 1e-15f)
        {
            return 0f;
        }

        // The clamp stops rounding just past ±1 from making Acos return NaN.
        var cosine = Math.Clamp(Vector3.Dot(from, to) / scale, -1f, 1f);
        return MathF.Acos(cosine) * (180f / MathF.PI);
    }

    /// <summary>Whether any living character other than her is looking at a place right now.</summary>
    public static bool AnyoneCanSee(in Frame frame, IStalkerWorld world, Vector3 point)
    {
        foreach (var character in frame.Characters)
        {
            // The angle test runs first, so the line test only runs for characters facing the
            // point; the loop returns on the first that passes. Its own body does not count.
            if (character.IsBody || character.Dead || Angle(point - character.Head, character.Look) > SeeAngle)
            {
                continue;
            }

            if (world.ClearLine(character.Head, point))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the target is looking at her head with nothing in between.</summary>
    public static bool TargetSees(in BodySense body, in CharacterSense target, IStalkerWorld world)
    {
        return Angle(body.Head - target.Head, target.Look) <= SeenAngle
            && world.ClearLine(target.Head, body.Head);
    }

    /// <summary>
    /// The character who has noticed her: close enough, looking most directly, and no wall between.
    /// </summary>
    public static CharacterSense? Noticer(in Frame frame, IStalkerWorld world)
    {
        CharacterSense? best = null;

        // Starting at NoticeAngle admits only looks within 25°; only larger angles are skipped, so
        // a later character with an equal angle replaces the earlier one.
        var bestAngle = NoticeAngle;
        foreach (var character in frame.Characters)
        {
            if (character.IsBody || !character.Valid)
            {
                continue;
            }

            var toBody = frame.Body.Head - character.Head;
            if (toBody.Length() > NoticeDistance)
            {
                continue;
            }

            var angle = Angle(toBody, character.Look);
            // The line test runs only for characters that beat the current best.
            if (angle > bestAngle || !world.ClearLine(character.Head, frame.Body.Head))
            {
                continue;
            }

            best = character;
            bestAngle = angle;
        }

        return best;
    }

    /// <summary>How close the nearest other living character is; zero if there is none.</summary>
    public static float NearestOther(in Frame frame, in CharacterSense character)
    {
        var nearest = float.MaxValue;
        foreach (var other in frame.Characters)
        {
            if (other.Id != character.Id && !other.Dead)
            {
                nearest = Math.Min(nearest, Vector3.Distance(other.Center, character.Center));
            }
        }

        // float.MaxValue means nobody was found and becomes 0.
        return nearest == float.MaxValue ? 0f : nearest;
    }

    /// <summary>Flat direction from the rest of the party through the target.</summary>
    public static Vector3 AwayFromGroup(in Frame frame, in CharacterSense target)
    {
        var center = Vector3.Zero;
        var count = 0;
        foreach (var character in frame.Characters)
        {
            if (character.Id != target.Id && !character.IsBody && !character.Dead)
            {
                center += character.Center;
                count++;
            }
        }

        // With nobody else alive, this gives the reverse of the target's flattened look.
        if (count <= 0)
        {
            return -Geometry.SpotSampler.Flat(target.Look);
        }

        return Geometry.SpotSampler.Flat(target.Center - (center / count));
    }
}
