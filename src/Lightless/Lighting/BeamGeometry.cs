using System;
using System.Numerics;

namespace Lightless.Lighting;

/// Where a throw starts and how wide the beam's lit cone appears.
/// Kept off UnityEngine so the rules are testable.
internal static class BeamGeometry
{
    /// Extra height per metre of requested throw.
    public const float LiftPerThrow = 0.1f;

    /// The eye (or the seat, when there is no eye) moved back along the
    /// direction by the throw distance and lifted by LiftPerThrow per metre.
    public static Vector3 Origin(
        Vector3 seat, Vector3? eye, Vector3 direction, float throwDistance) =>
        (eye ?? seat) - direction * throwDistance +
        Vector3.UnitY * (throwDistance * LiftPerThrow);

    /// Full cone angle in degrees that spans the width at distance, clamped
    /// to 1&#176;..120&#176;.
    public static float ConeAngle(float width, float distance) =>
        Math.Clamp(
            2f * MathF.Atan2(width / 2f, distance) * (180f / MathF.PI),
            1f, 120f);
}
