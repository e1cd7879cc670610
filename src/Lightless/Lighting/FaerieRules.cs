using System;

namespace Lightless.Lighting;

internal static class FaerieRules
{
    public const float RampSeconds = 1f;

    public static float Intensity(bool curveHasKeys, float curveValue, float fullIntensity, float ramp) =>
        (curveHasKeys ? curveValue : 1f) * fullIntensity * ramp;

    // Rises linearly from nothing to full over RampSeconds once the faerie is lit.
    public static float Ramp(float litSeconds) => Math.Min(1f, Math.Max(0f, litSeconds) / RampSeconds);
}
