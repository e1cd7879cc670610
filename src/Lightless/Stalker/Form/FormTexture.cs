/*
 * Builds the form's skin texture procedurally, with no shared state and the same pixels on every
 * call. Build maps each column and row to an angle, so every pixel becomes a point on a torus in
 * four dimensions, and passes that point's cosines and sines to Sample. Sample layers several
 * fractal sums from Fbm4, each with its own scale, offset and seed, into a base tone, vein
 * shading, a sheen and ridged grooves. Fbm4 adds octaves of ValueNoise4, which blends hashed
 * lattice values found through Lerp3 and Hash.
 */
using System;
using Lightless.Models;

namespace Lightless.Stalker.Form;

/// <summary>
/// The form's skin, made rather than shipped: a 512 square of RGBA32 pixels built from periodic
/// four-dimensional value noise. A pale base, darker veins, a broad sheen and engraved creases.
/// </summary>
internal static class FormTexture
{
    public const int Size = 512;
    private const float Period = 1f / Size;
    private const float TwoPi = 2f * MathF.PI;

    /// <summary>The pixels, row by row, four bytes each.</summary>
    public static byte[] Build()
    {
        // u and v each run once round a circle, so the noise is sampled on a torus and the
        // texture tiles without a seam in either direction
        var pixels = new byte[Size * Size * 4];
        var cos = new float[Size];
        var sin = new float[Size];
        for (int i = 0; i < Size; i++)
        {
            // The half-pixel offset samples each pixel at its centre, so index 0 gets angle π/512
            // rather than 0.
            var angle = (i + 0.5f) * Period * TwoPi;
            cos[i] = MathF.Cos(angle);
            sin[i] = MathF.Sin(angle);
        }
        for (int v = 0; v < Size; v++)
        {
            float cv = cos[v], sv = sin[v];
            int row = v * Size * 4;
            for (int u = 0; u < Size; u++)
            {
                var rgb = Sample(cos[u], sin[u], cv, sv);
                int at = row + u * 4;
                pixels[at] = Rgb.ToByte(rgb.R);
                pixels[at + 1] = Rgb.ToByte(rgb.G);
                pixels[at + 2] = Rgb.ToByte(rgb.B);
                // Alpha is always fully opaque.
                pixels[at + 3] = 255;
            }
        }
        return pixels;
    }

    /// <summary>
    /// The colour at one point of the torus, given by the cosine and sine of its two angles.
    /// </summary>
    internal static Rgb Sample(float cosU, float sinU, float cosV, float sinV)
    {
        var ridge = Fbm4(cosU * 1f, sinU * 1f, cosV * 1f, sinV * 1f, 3, 11);
        var warp = Fbm4(cosU * 2.1f + 2.1f, sinU * 2.1f - 1.3f, cosV * 2.1f + 0.7f, sinV * 2.1f - 2.4f, 3, 29);
        var finegrain = ValueNoise4(cosU * 11, sinU * 11, cosV * 11, sinV * 11, 53);
        // Ridge and warp, both in 0..1, are centred and scaled into offsets of about ±0.475 that
        // bend the crease and streak fields below.
        var warpU = (ridge - 0.5f) * 0.95f;
        var warpV = (warp - 0.5f) * 0.95f;

        // 1 - |2n - 1| folds the noise into a ridge that peaks at 1 where n is 0.5 and falls to 0
        // at n = 0 or 1.
        var crease = 1f - MathF.Abs(2f * Fbm4(cosU * 2.6f + warpU, sinU * 2.6f + warpV,
            cosV * 2.6f - warpV, sinV * 2.6f + warpU, 3, 71) - 1f);
        var streakField = 1f - MathF.Abs(2f * Fbm4(cosU * 5.2f - warpV * 0.6f, sinU * 5.2f + warpU * 0.6f,
            cosV * 5.2f + warpU * 0.6f, sinV * 5.2f - warpV * 0.6f, 2, 97) - 1f);
        var band = SmoothStep(0.45f, 0.78f, Fbm4(cosU * 1.4f - 3.7f, sinU * 1.4f + 4.1f,
            cosV * 1.4f + 2.2f, sinV * 1.4f - 1.9f, 2, 131));
        // Pow8 thins the ridges to narrow lines: 0.9 becomes about 0.43 and 0.5 about 0.004. The
        // band factor confines grooves to some regions.
        var grooveMask = (Pow8(crease) * 0.9f + Pow8(streakField) * 0.45f) * band;

        // exposure is broad rather than fine grain, and is where the model's value range is won
        var exposure = Fbm4(cosU * 1.8f + 5.3f, sinU * 1.8f - 4.7f, cosV * 1.8f - 3.2f, sinV * 1.8f + 6.1f, 3, 157);
        var sheen = SmoothStep(0.55f, 0.84f, exposure);

        var baseColor = Rgb.Lerp(new Rgb(0.75f, 0.73f, 0.69f), new Rgb(0.89f, 0.87f, 0.82f),
            SmoothStep(0.18f, 0.82f, ridge * 0.7f + warp * 0.3f));
        var veins = Rgb.Lerp(baseColor, new Rgb(0.65f, 0.64f, 0.66f), SmoothStep(0.44f, 0.82f, warp) * 0.36f);
        veins = Rgb.Lerp(veins, new Rgb(0.56f, 0.52f, 0.61f), sheen * 0.45f);
        // The groove blend is capped at 0.72, so even the deepest crease keeps some of the colour
        // beneath it.
        veins = Rgb.Lerp(veins, new Rgb(0.38f, 0.33f, 0.44f), Math.Clamp(grooveMask * 0.8f, 0f, 0.72f));
        // Fine grain only nudges brightness, between 0.97 and 1.03.
        var luminance = 0.97f + finegrain * 0.06f;
        return new Rgb(Math.Clamp(veins.R * luminance, 0f, 1f),
                       Math.Clamp(veins.G * luminance, 0f, 1f),
                       Math.Clamp(veins.B * luminance, 0f, 1f));
    }

    private static float Fbm4(float x, float y, float z, float w, int octaves, int seed)
    {
        // Dividing by the summed gains keeps the result in the single octave's 0..1 range: three
        // octaves give 0.5 + 0.25 + 0.125 = 0.875 as the divisor.
        float sum = 0, gain = 0.5f, gainSum = 0, frequency = 1f;
        for (int i = 0; i < octaves; i++)
        {
            // Each octave gets its own seed, so octaves do not repeat one another's lattice.
            sum += ValueNoise4(x * frequency, y * frequency, z * frequency, w * frequency, seed + i * 37) * gain;
            gainSum += gain;
            gain *= 0.5f;
            frequency *= 2.02f;
        }
        return sum / gainSum;
    }

    private static float ValueNoise4(float x, float y, float z, float w, int seed)
    {
        var ix = (int)MathF.Floor(x);
        var iy = (int)MathF.Floor(y);
        var iz = (int)MathF.Floor(z);
        var iw = (int)MathF.Floor(w);
        var fx = Fade(x - ix);
        var fy = Fade(y - iy);
        var fz = Fade(z - iz);
        var fw = Fade(w - iw);
        // Two three-dimensional blends, at w and w + 1, are mixed by the faded w fraction, which
        // makes this a four-dimensional linear blend.
        float w0 = Lerp3(ix, iy, iz, iw, fx, fy, fz, seed);
        float w1 = Lerp3(ix, iy, iz, iw + 1, fx, fy, fz, seed);
        return w0 + (w1 - w0) * fw;
    }

    private static float Lerp3(int ix, int iy, int iz, int iw, float fx, float fy, float fz, int seed)
    {
        // The eight corners of the cube at this w slice, blended along x, then y, then z.
        float a0 = Hash(ix, iy, iz, iw, seed), b0 = Hash(ix + 1, iy, iz, iw, seed);
        float c0 = Hash(ix, iy + 1, iz, iw, seed), d0 = Hash(ix + 1, iy + 1, iz, iw, seed);
        float a1 = Hash(ix, iy, iz + 1, iw, seed), b1 = Hash(ix + 1, iy, iz + 1, iw, seed);
        float c1 = Hash(ix, iy + 1, iz + 1, iw, seed), d1 = Hash(ix + 1, iy + 1, iz + 1, iw, seed);
        float e0 = a0 + (b0 - a0) * fx, e1 = c0 + (d0 - c0) * fx;
        float e2 = a1 + (b1 - a1) * fx, e3 = c1 + (d1 - c1) * fx;
        float w0 = e0 + (e1 - e0) * fy, w1 = e2 + (e3 - e2) * fy;
        return w0 + (w1 - w0) * fz;
    }

    private static float Hash(int x, int y, int z, int w, int seed)
    {
        var h = unchecked((uint)(x * 374761393 + y * 668265263 + z * int.MaxValue
                                 + w * 1597334677 + seed * 1274126177));
        h = unchecked((h ^ (h >> 13)) * 1274126177u);
        h ^= h >> 16;
        // The low 24 bits are divided by their maximum, so the result runs from 0 to 1 inclusive.
        return (h & 0xFF_FFFF) / 16_777_215f;
    }

    /// <summary>
    /// Smooth cubic easing; slope is zero at 0 and 1, so lattice cells join without creases.
    /// </summary>
    private static float Fade(float t) => t * t * (3 - 2 * t);

    internal static float SmoothStep(float edge0, float edge1, float x)
    {
        // With edges 0.45 and 0.78, x = 0.615 gives t = 0.5 and a result of 0.5. Values outside
        // the edges clamp to 0 or 1.
        var t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3 - 2 * t);
    }

    private static float Pow8(float x)
    {
        float x2 = x * x;
        float x4 = x2 * x2;
        return x4 * x4;
    }
}
