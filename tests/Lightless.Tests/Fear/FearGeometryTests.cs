/*
 * Pure geometry tests for the spot and wall samplers. They feed in fixed random draws, so every
 * result can be checked against hand-worked coordinates.
 */
using System;
using Lightless.Geometry;
using Xunit;
using NVector3 = System.Numerics.Vector3;

namespace Lightless.Tests;

public class FearGeometryTests
{
    /// <summary>
    /// Returns a fake random source that hands out the given values in turn. The modulo wraps it
    /// round, so a sampler asking for more draws gets the values repeated instead of an index
    /// error.
    /// </summary>
    static Func<float> Sequence(params float[] values)
    {
        int next = 0;
        return () => values[next++ % values.Length];
    }

    static void Near(NVector3 expected, NVector3 actual) => Assert.True(NVector3.Distance(expected, actual) < 1e-3f, $"{actual} is not {expected}");

    [Theory]
    [InlineData(0, 0.9f, 10.607f)]          // either side, drawn right
    [InlineData(0, 0.1f, -10.607f)]         // drawn left
    [InlineData(-1, 0.5f, -10.607f)]        // kept to the left: no side drawn
    public void ProbesStartAboveASpotOffTheHeading(int side, float sideDraw, float x)
    {
        // With both later draws at 0.5, the spot lands 15 out and 45° off the flattened heading.
        // So x and z are each 15 × 0.7071 ≈ 10.607, and the side draw only picks the sign of x.
        var query = new SpotQuery(NVector3.Zero, new NVector3(0f, -0.5f, 2f), 10f, 20f, 30f, 60f, 4f, 1, side);
        Near(new NVector3(x, 15f, 10.607f), SpotSampler.ProbeFrom(query, Sequence(sideDraw, 0.5f, 0.5f)));
    }

    [Theory]
    [InlineData(0f, 1f, false)]             // ground
    [InlineData(1f, 0f, true)]              // a sheer face
    [InlineData(1f, 1f, false)]             // 45°: a slope to walk
    [InlineData(1f, -1f, true)]             // an overhang, 135°
    [InlineData(0.1f, -1f, false)]          // about 174°: nearly a ceiling
    public void OnlySteepFacesCanBeHeldOnTo(float across, float up, bool grabbable)
    {
        // The normal is built in the x–y plane. Flat ground, walkable slopes and near-ceilings are
        // refused, while sheer faces and overhangs are accepted.
        Assert.Equal(grabbable, WallSampler.Grabbable(new NVector3(across, up, 0f)));
    }

    [Fact]
    public void CastsStandOffTheWallAndAimBackIntoIt()
    {
        var query = new WallQuery(new NVector3(0f, 5f, 0f), new NVector3(0f, 0f, -1f), 4f, 4f, 1);
        // Across the face (its basis: up the wall and across it) by 4, no tilt.
        var (at, aimAt) = WallSampler.CastAround(query, Sequence(0f, 0f, 0.5f, 0.5f));
        // The cast starts 3 out along the wall's normal, and the aim point lies 4 behind the face.
        // Both are shifted 4 across in x.
        Near(new NVector3(4f, 5f, -3f), at);
        Near(new NVector3(4f, 5f, 4f), aimAt);
    }

    [Fact]
    public void ViewDirectionsTurnOffTheHeadingAndStayShortOfVertical()
    {
        var turned = WallSampler.ViewDirection(NVector3.UnitZ, 30f, 60f, 0f, Sequence(0.9f, 0.5f, 0.5f));
        Near(new NVector3(0.7071f, 0f, 0.7071f), turned);
        var steep = WallSampler.ViewDirection(new NVector3(0f, 1f, 0.1f), 0f, 0f, 30f, Sequence(0.9f, 0f, 1f));
        // A nearly upright heading comes back with its elevation held at 85°, so Y equals sin 85°.
        Assert.Equal(MathF.Sin(85f * MathF.PI / 180f), steep.Y, 4);
    }
}
