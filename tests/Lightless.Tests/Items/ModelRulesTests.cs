using System;
using System.Collections.Generic;
using System.Linq;
using Lightless.Models;
using UnityEngine;
using Xunit;

namespace Lightless.Tests.Items;

public class ModelRulesTests
{
    static Vector3 ToUnity(Vec3 v) => new(v.X, v.Y, v.Z);

    static void Near(Vec3 expected, Vec3 actual, float tolerance = 1e-4f) =>
        Assert.True((expected - actual).Length < tolerance, $"expected {expected}, got {actual}");

    // The model's turn must be the engine's, or grips and child points (set with engine rotations) miss the mesh.
    [Theory]
    [InlineData(90f, 0f, 0f)]
    [InlineData(0f, 90f, 0f)]
    [InlineData(0f, -6.5f, 0f)]
    [InlineData(-45f, 120f, 30f)]
    public void APlacementTurnsAsTheEngineDoes(float x, float y, float z)
    {
        var placement = Placement.At(new Vec3(1f, 2f, 3f), new Vec3(x, y, z));
        var local = new Vec3(0.3f, -0.7f, 1.1f);
        var engine = new Vector3(1f, 2f, 3f) + Quaternion.Euler(x, y, z) * ToUnity(local);

        var placed = placement.Point(local);

        Assert.True(Vector3.Distance(engine, ToUnity(placed)) < 1e-4f);
    }

    static ItemModel Rod(ModelFit fit) => new("Rod", [new ModelGroup("Body", Rgb.White)],
        new MeshBuilder(1).Box(0, new Vec3(0.1f, 0.1f, 0.4f), Placement.Identity).Build(), fit);

    [Fact]
    public void AHandAnchoredModelPutsItsAnchorPointOnTheHandPlusTheOffset()
    {
        var fit = new ModelFit
        {
            Rotation = new Vec3(0f, 30f, 0f), Scale = 2f, MatchSourceSize = false,
            Anchor = FitAnchor.RightHand, AnchorPoint = new Vec3(0f, 0f, -0.2f), Offset = new Vec3(0.1f, 0.2f, 0f),
        };
        var hand = new Vec3(0.5f, 0.1f, -0.3f);

        var fitted = ModelFitting.Fit(Rod(fit), Bounds3.Around(Vec3.Zero).Encapsulate(new Vec3(1f, 1f, 1f)), hand);

        Assert.Equal(FitAnchor.RightHand, fitted.AnchorUsed);
        Near(hand + fit.Offset, fitted.Placement.Point(fit.AnchorPoint));
        // An absolute scale, whatever the source measures.
        Assert.Equal(2f, fitted.Placement.Scale.X);
    }

    [Fact]
    public void WithoutAHandTheModelIsCentredOnTheSourceAndSizedToIt()
    {
        var fit = new ModelFit { Scale = 0.5f, Anchor = FitAnchor.RightHand, Offset = new Vec3(0f, 0.1f, 0f), Collider = ColliderShape.Capsule };
        var source = Bounds3.Around(new Vec3(-1f, 0f, -0.5f)).Encapsulate(new Vec3(1f, 0.4f, 0.5f));

        var fitted = ModelFitting.Fit(Rod(fit), source, null);

        Assert.Equal(FitAnchor.Bounds, fitted.AnchorUsed);
        Near(source.Centre + fit.Offset, fitted.Mesh.Bounds.Centre);
        // Half the source's longest side (2), along the rod's own length.
        Assert.Equal(1f, fitted.Mesh.Bounds.LongestSide, 3);
        // The capsule runs along the rod (Z), as wide as it is thick.
        Assert.Equal(2, fitted.Collider.Axis);
        Assert.Equal(1f, fitted.Collider.Height, 3);
        Assert.Equal(0.125f, fitted.Collider.Radius, 3);
        Near(fitted.Mesh.Bounds.Centre, fitted.Collider.Centre);
    }

    public static IEnumerable<object[]> Models => new[] { "Batteries", "FlareGun", "Flashlight" }.Select(n => new object[] { n });

    // Culled from behind, a triangle wound against its normals would leave a hole in the item.
    [Theory]
    [MemberData(nameof(Models))]
    public void EveryModelTriangleFacesTheWayItsNormalsPoint(string name)
    {
        var mesh = ItemModelCatalog.Create(name).Mesh;
        Assert.True(mesh.TriangleCount > 0);
        for (var group = 0; group < mesh.GroupCount; group++)
        {
            var indices = mesh.Triangles(group);
            for (var t = 0; t < indices.Count; t += 3)
            {
                var (a, b, c) = (mesh.Positions[indices[t]], mesh.Positions[indices[t + 1]], mesh.Positions[indices[t + 2]]);
                var shading = mesh.Normals[indices[t]] + mesh.Normals[indices[t + 1]] + mesh.Normals[indices[t + 2]];
                Assert.True(Vec3.Dot(Vec3.Cross(b - a, c - a), shading) >= 0f);
            }
        }
    }

    // The flashlight's lens glow is swapped into slot 2, which must be the flat lens at the front.
    [Fact]
    public void TheFlashlightLensIsItsThirdGroupAtTheFront()
    {
        var model = ItemModelCatalog.Create("Flashlight");
        var front = model.Mesh.Bounds.Max.Z;

        Assert.Equal(3, model.Mesh.GroupCount);
        foreach (var index in model.Mesh.Triangles(2))
            Assert.True(front - model.Mesh.Positions[index].Z < 0.01f);
    }

    [Fact]
    public void TheIconFillsItsSquareBottomRowFirstOnAClearBackground()
    {
        // A slab, its lower half group 0 (red), its upper half group 1 (blue), seen face on.
        var mesh = new MeshBuilder(2)
            .Box(0, new Vec3(1f, 0.5f, 0.1f), Placement.At(new Vec3(0f, -0.25f, 0f)))
            .Box(1, new Vec3(1f, 0.5f, 0.1f), Placement.At(new Vec3(0f, 0.25f, 0f)))
            .Build();

        var pixels = IconRaster.Render(mesh, [new Rgb(1f, 0f, 0f), new Rgb(0f, 0f, 1f)], Vec3.Zero, 32);
        Color32 At(int x, int y) { var o = (y * 32 + x) * 4; return new Color32(pixels[o], pixels[o + 1], pixels[o + 2], pixels[o + 3]); }

        Assert.Equal(32 * 32 * 4, pixels.Length);
        Assert.Equal(262144, IconRaster.Render(mesh, [Rgb.White, Rgb.White], Vec3.Zero, 256).Length);
        // Framed to the square with a thin border.
        Assert.Equal(0, At(0, 16).a);
        Assert.Equal(255, At(2, 16).a);
        Assert.Equal(255, At(29, 16).a);
        // Row 0 is the bottom.
        Assert.True(At(16, 10).r > 0 && At(16, 10).b == 0);
        Assert.True(At(16, 21).b > 0 && At(16, 21).r == 0);
    }
}
