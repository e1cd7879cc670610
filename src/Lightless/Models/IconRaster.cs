using System;
using System.Collections.Generic;

namespace Lightless.Models;

/// <summary>
/// Draws a model into an icon: a z-buffered triangle rasteriser with an orthographic view along
/// +Z, X to the right and Y up, as the engine's camera looks. Each group is painted in its colour,
/// shaded by one light from the upper left front, and the edges are smoothed by drawing at twice
/// the size and averaging.
/// </summary>
internal static class IconRaster
{
    /// <summary>Samples per pixel along each side.</summary>
    private const int Supersample = 2;

    /// <summary>The empty border on each side, as a share of the icon's side.</summary>
    private const float Margin = 0.04f;

    private const float Ambient = 0.45f;
    private const float Diffuse = 0.55f;

    /// <summary>Toward the light, in view space; −Z is toward the viewer.</summary>
    private static readonly Vec3 ToLight = new Vec3(-0.4f, 0.6f, -0.7f).Normalized();

    /// <summary>
    /// size × size × 4 RGBA32 bytes, bottom row first, transparent where the model is not. The
    /// mesh is turned by rotationDegrees (the engine's Euler convention) and framed to fill the
    /// square. Group i is drawn in colours[i]; a group without a colour is drawn white.
    /// </summary>
    public static byte[] Render(ModelMesh mesh, IReadOnlyList<Rgb> colours, Vec3 rotationDegrees, int size)
    {
        if (size < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(size), "An icon needs at least one pixel.");
        }

        byte[] pixels = new byte[size * size * 4];
        Placement turn = Placement.At(Vec3.Zero, rotationDegrees);
        int count = mesh.Positions.Count;
        Vec3[] points = new Vec3[count];
        Vec3[] normals = new Vec3[count];
        for (int i = 0; i < count; i++)
        {
            points[i] = turn.Rotate(mesh.Positions[i]);
            normals[i] = turn.Rotate(mesh.Normals[i]);
        }

        // Framed on the vertices the triangles use, so stray unreferenced ones do not shrink it.
        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
        for (int group = 0; group < mesh.GroupCount; group++)
        {
            foreach (int index in mesh.Triangles(group))
            {
                Vec3 p = points[index];
                minX = MathF.Min(minX, p.X);
                maxX = MathF.Max(maxX, p.X);
                minY = MathF.Min(minY, p.Y);
                maxY = MathF.Max(maxY, p.Y);
            }
        }
        float extent = MathF.Max(maxX - minX, maxY - minY);
        if (!(extent > 0f))
        {
            return pixels;
        }

        int side = size * Supersample;
        float perUnit = side * (1f - 2f * Margin) / extent;
        float midX = (minX + maxX) * 0.5f;
        float midY = (minY + maxY) * 0.5f;
        float half = side * 0.5f;

        float[] depth = new float[side * side];
        Rgb[] shade = new Rgb[side * side];
        for (int i = 0; i < depth.Length; i++)
        {
            depth[i] = float.PositiveInfinity;
        }

        for (int group = 0; group < mesh.GroupCount; group++)
        {
            Rgb colour = group < colours.Count ? colours[group] : Rgb.White;
            IReadOnlyList<int> triangles = mesh.Triangles(group);
            for (int t = 0; t + 2 < triangles.Count; t += 3)
            {
                int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                float ax = (points[a].X - midX) * perUnit + half, ay = (points[a].Y - midY) * perUnit + half;
                float bx = (points[b].X - midX) * perUnit + half, by = (points[b].Y - midY) * perUnit + half;
                float cx = (points[c].X - midX) * perUnit + half, cy = (points[c].Y - midY) * perUnit + half;
                float area = Edge(ax, ay, bx, by, cx, cy);
                // Seen edge on, it covers nothing.
                if (MathF.Abs(area) < 1e-8f)
                {
                    continue;
                }

                int x0 = Math.Max(0, (int)MathF.Floor(MathF.Min(ax, MathF.Min(bx, cx))));
                int x1 = Math.Min(side - 1, (int)MathF.Ceiling(MathF.Max(ax, MathF.Max(bx, cx))));
                int y0 = Math.Max(0, (int)MathF.Floor(MathF.Min(ay, MathF.Min(by, cy))));
                int y1 = Math.Min(side - 1, (int)MathF.Ceiling(MathF.Max(ay, MathF.Max(by, cy))));
                for (int y = y0; y <= y1; y++)
                {
                    float sy = y + 0.5f;
                    for (int x = x0; x <= x1; x++)
                    {
                        float sx = x + 0.5f;
                        // Barycentric weights; dividing by the signed area makes them positive
                        // inside whichever way the triangle winds on screen.
                        float wa = Edge(bx, by, cx, cy, sx, sy) / area;
                        float wb = Edge(cx, cy, ax, ay, sx, sy) / area;
                        float wc = 1f - wa - wb;
                        if (wa < 0f || wb < 0f || wc < 0f)
                        {
                            continue;
                        }
                        int at = y * side + x;
                        float z = wa * points[a].Z + wb * points[b].Z + wc * points[c].Z;
                        if (z >= depth[at])
                        {
                            continue;
                        }
                        depth[at] = z;
                        Vec3 normal = (normals[a] * wa + normals[b] * wb + normals[c] * wc).Normalized();
                        float light = Ambient + Diffuse * MathF.Max(0f, Vec3.Dot(normal, ToLight));
                        shade[at] = new Rgb(colour.R * light, colour.G * light, colour.B * light);
                    }
                }
            }
        }

        // Each pixel averages its samples: the covered ones give the colour, their share the alpha.
        const int Samples = Supersample * Supersample;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float r = 0f, g = 0f, b = 0f;
                int covered = 0;
                for (int dy = 0; dy < Supersample; dy++)
                {
                    for (int dx = 0; dx < Supersample; dx++)
                    {
                        int at = (y * Supersample + dy) * side + x * Supersample + dx;
                        if (float.IsPositiveInfinity(depth[at]))
                        {
                            continue;
                        }
                        covered++;
                        r += shade[at].R;
                        g += shade[at].G;
                        b += shade[at].B;
                    }
                }
                if (covered == 0)
                {
                    continue;
                }
                int o = (y * size + x) * 4;
                pixels[o] = Rgb.ToByte(r / covered);
                pixels[o + 1] = Rgb.ToByte(g / covered);
                pixels[o + 2] = Rgb.ToByte(b / covered);
                pixels[o + 3] = Rgb.ToByte((float)covered / Samples);
            }
        }
        return pixels;
    }

    /// <summary>Twice the signed area of (a, b, p): positive when p is left of a→b.</summary>
    private static float Edge(float ax, float ay, float bx, float by, float px, float py)
    {
        return (bx - ax) * (py - ay) - (by - ay) * (px - ax);
    }
}
