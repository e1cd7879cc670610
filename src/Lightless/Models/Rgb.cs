namespace Lightless.Models;

/// <summary>A plain RGB colour with a clamped linear blend.</summary>
internal readonly record struct Rgb(float R, float G, float B)
{
    /// <summary>Pure white: the pulse's target.</summary>
    public static readonly Rgb White = new(1f, 1f, 1f);

    /// <summary>Linear blend between two colours by t in [0, 1].</summary>
    public static Rgb Lerp(Rgb a, Rgb b, float t)
    {
        // Clamped, so a t outside [0, 1] never extrapolates past either colour.
        t = t < 0f ? 0f : t > 1f ? 1f : t;
        return new Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
    }

    /// <summary>A channel as a byte: clamped to [0, 1], then rounded. NaN gives 0.</summary>
    public static byte ToByte(float channel)
    {
        if (!(channel > 0f))
        {
            return 0;
        }
        return channel >= 1f ? (byte)255 : (byte)(channel * 255f + 0.5f);
    }
}
