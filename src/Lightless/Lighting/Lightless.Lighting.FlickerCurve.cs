namespace Lightless.Lighting;

using System;

/// The shape of a low light: nothing to do with Unity, APIs, or players, which is why it has no
/// Unity using and why the numbers are here rather than in Settings.
internal static class FlickerCurve
{
    /// Below this share the stutter cadence takes over from the calm one.
    public const float StutterBelow = 0.05f;

    /// <summary>
    /// Caps the deepest dip. With strength and dip both at most 1, brightness never falls below 1 -
    /// 0.95 = 0.05.
    /// </summary>
    public const float MaxDepth = 0.95f;

    /// <summary>
    /// A share at or above this publishes no level, so a well-fuelled lantern publishes the same as
    /// none.
    /// </summary>
    public const float PublishBelow = 0.5f;

    /// <summary>
    /// Decode turns this into NaN, which means no flicker.
    /// </summary>
    public const int NoLevel = -1;

    private const double CellSeconds = 0.12;

    private const double StutterCellSeconds = 0.06;

    /// The chance that a cell dips, at the top of the flicker range.
    private const double CalmChance = 0.04;

    /// The chance that a cell dips, just above the stutter band.
    private const double UrgentChance = 0.3;

    private const double StutterChance = 0.55;

    private const double CalmStrengthFloor = 0.5;

    /// Whatever strength is drawn in the stutter band, the dip is at least this strong.
    private const double StutterStrengthFloor = 0.8;

    /// The published levels' edges: finer steps near empty, where the flicker matters most.
    private static readonly float[] LevelEdges =
        [0f, 0.025f, 0.05f, 0.075f, 0.1f, 0.15f, 0.2f, 0.25f, 0.3f, 0.35f, 0.4f, 0.45f, 0.5f];

    /// The brightness's jitter as a pure function of the moment and the seed: two machines
    /// sampling the same share at the same time read the same dip, and dips come more often as the
    /// share falls toward the stutter band.
    public static float Multiplier(float share, float threshold, float depth, double time, int seed)
    {
        // The negated comparisons also reject a NaN threshold or depth.
        if (float.IsNaN(share) || !(threshold > 0f) || !(depth > 0f) || share >= threshold)
        {
            return 1f;
        }

        depth = Math.Min(depth, MaxDepth);
        share = Math.Max(share, 0f);
        // A threshold below 0.05 makes the stutter band the whole range. The divisor on the calm
        // path then never reaches zero, since that path needs share >= stutterBelow.
        var stutterBelow = Math.Min(StutterBelow, threshold);

        double cellSeconds;
        double dipChance;
        double strengthFloor;

        if (share < stutterBelow)
        {
            cellSeconds = StutterCellSeconds;
            dipChance = StutterChance;
            strengthFloor = StutterStrengthFloor;
        }
        else
        {
            // Urgency is 0 at the threshold and nears 1 at the stutter band. With threshold 0.25
            // and share 0.15, urgency is 0.5 and the chance is 0.04 + 0.26 * 0.354 ≈ 0.132.
            var urgency = (threshold - share) / (threshold - stutterBelow);
            cellSeconds = CellSeconds;
            dipChance = CalmChance + ((UrgentChance - CalmChance) * Math.Pow(urgency, 1.5));
            strengthFloor = CalmStrengthFloor;
        }

        var phase = Mix((uint)seed);
        // The seed shifts each light's cell grid by up to 1024 cells, so lights sharing a cadence
        // do not change cells on the same frame.
        var cell = (time / cellSeconds) + (Unit(phase) * 1024);
        var cellIndex = Math.Floor(cell);
        var within = cell - cellIndex;
        // The hash depends only on seed and cell index, so a dip holds for a whole cell.
        var hash = Mix(phase ^ (ulong)(long)cellIndex);

        if (Unit(hash) >= dipChance)
        {
            return 1f;
        }

        var strength = strengthFloor + ((1 - strengthFloor) * Unit(Mix(hash)));
        // A parabola over the cell: 0 at both edges and 1 at mid-cell, so a dip eases in and out.
        // For example, within 0.25 gives dip 0.75.
        var rise = (2 * within) - 1;
        var dip = 1 - (rise * rise);

        return (float)(1 - (depth * strength * dip));
    }

    /// The level a share sits in, so a burning flare only republishes when it crosses a level.
    public static int Encode(float share)
    {
        if (float.IsNaN(share) || share >= PublishBelow)
        {
            return NoLevel;
        }

        share = Math.Max(share, 0f);

        // Starts at Length - 2 because the last edge (0.5) only bounds the top level. For example,
        // share 0.06 gives level 2, and Decode(2) = 0.0625.
        for (var level = LevelEdges.Length - 2; level > 0; level--)
        {
            if (share >= LevelEdges[level])
            {
                return level;
            }
        }

        // Level 0 covers [0, 0.025).
        return 0;
    }

    /// The middle of a level, or NaN for no level.
    public static float Decode(int level)
    {
        return level >= 0 && level < LevelEdges.Length - 1
            ? (LevelEdges[level] + LevelEdges[level + 1]) * 0.5f
            : float.NaN;
    }

    /// <summary>
    /// Scrambles the bits so neighbouring cell indices give unrelated hashes.
    /// </summary>
    private static ulong Mix(ulong x)
    {
        x += 0x9E3779B97F4A7C15UL;
        x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
        x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;

        return x ^ (x >> 31);
    }

    /// <summary>
    /// The top 53 bits, scaled into [0, 1). The result never reaches 1.
    /// </summary>
    private static double Unit(ulong hash) => (hash >> 11) * (1d / (1UL << 53));
}
