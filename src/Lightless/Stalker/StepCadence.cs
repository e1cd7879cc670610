namespace Lightless.Stalker;

/// <summary>
/// The pacing of her footsteps.
/// </summary>
internal static class StepCadence
{
    /// <summary>Below this speed she glides without steps.</summary>
    public const float MinSpeed = 0.6f;

    /// <summary>The distance she covers per step.</summary>
    public const float StrideMetres = 1.15f;

    public const float SlowestStep = 0.95f;

    public const float FastestStep = 0.3f;

    /// <summary>
    /// Whether to play the steps at all. Below this she glides.
    /// </summary>
    public static bool Walking(float speed)
    {
        return speed >= MinSpeed;
    }

    /// <summary>The interval that keeps her stride at <see cref="StrideMetres"/>.</summary>
    public static float StepSeconds(float speed)
    {
        // !(speed > 0) sends zero, negative and NaN to SlowestStep; e.g. 2 m/s gives 0.575 s, and
        // the clamp binds below 1.21 and above 3.83 m/s.
        return !(speed > 0f) ? SlowestStep : System.Math.Clamp(StrideMetres / speed, FastestStep, SlowestStep);
    }

    /// <summary>
    /// Step loudness: 0.8 up to 2 m/s, rising to 1 at 6 m/s.
    /// </summary>
    public static float StepGain(float speed)
    {
        // For example, 4 m/s gives 0.9.
        return 0.8f + (0.2f * System.Math.Clamp((speed - 2f) / 4f, 0f, 1f));
    }
}
