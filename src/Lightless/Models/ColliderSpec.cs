using System;

namespace Lightless.Models;

/// <summary>The fitted model's collider, in item-root space.</summary>
internal readonly struct ColliderSpec
{
    private ColliderSpec(ColliderShape shape, Vec3 centre, Vec3 size, int axis, float radius, float height)
    {
        Shape = shape;
        Centre = centre;
        Size = size;
        Axis = axis;
        Radius = radius;
        Height = height;
    }

    public ColliderShape Shape { get; }
    public Vec3 Centre { get; }
    /// <summary>The box's size; zero for a capsule.</summary>
    public Vec3 Size { get; }
    /// <summary>The capsule's axis, 0 = X, 1 = Y, 2 = Z, as the engine's capsule direction.</summary>
    public int Axis { get; }
    public float Radius { get; }
    public float Height { get; }

    public static ColliderSpec Box(Vec3 centre, Vec3 size) => new(ColliderShape.Box, centre, size, 0, 0f, 0f);

    public static ColliderSpec Capsule(Vec3 centre, int axis, float radius, float height) =>
        new(ColliderShape.Capsule, centre, Vec3.Zero, axis, radius, height);

    /// <summary>
    /// The collider round a box: the box itself scaled about its centre, or a capsule along its
    /// longest side, as wide as the wider of the other two.
    /// </summary>
    public static ColliderSpec Around(Bounds3 bounds, ColliderShape shape, float scale)
    {
        Vec3 size = bounds.Size * scale;
        if (shape == ColliderShape.Box)
        {
            return Box(bounds.Centre, size);
        }
        int axis = size.X >= size.Y && size.X >= size.Z ? 0 : size.Y >= size.Z ? 1 : 2;
        float height = axis == 0 ? size.X : axis == 1 ? size.Y : size.Z;
        float width = axis == 0 ? MathF.Max(size.Y, size.Z) : axis == 1 ? MathF.Max(size.X, size.Z) : MathF.Max(size.X, size.Y);
        return Capsule(bounds.Centre, axis, width * 0.5f, height);
    }

    public override string ToString() => Shape == ColliderShape.Box
        ? $"Box centre {Centre} size {Size}"
        : $"Capsule centre {Centre} axis {"XYZ"[Axis]} radius {Vec3.Format(Radius)} height {Vec3.Format(Height)}";
}
