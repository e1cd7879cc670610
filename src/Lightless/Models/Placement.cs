using System;

namespace Lightless.Models;

/// <summary>
/// A rigid placement with scale, in model space: a point is scaled, then turned, then moved.
/// The turn follows the engine's Euler convention: about Z, then X, then Y, so (90, 0, 0) turns
/// +Y onto +Z and (0, 90, 0) turns +X onto −Z.
/// </summary>
internal readonly struct Placement
{
    // The turn as a row-major 3 × 3 matrix.
    private readonly float _m00, _m01, _m02, _m10, _m11, _m12, _m20, _m21, _m22;

    private Placement(Vec3 position, Vec3 eulerDegrees, Vec3 scale)
    {
        Position = position;
        EulerDegrees = eulerDegrees;
        Scale = scale;
        const float ToRadians = MathF.PI / 180f;
        float cx = MathF.Cos(eulerDegrees.X * ToRadians), sx = MathF.Sin(eulerDegrees.X * ToRadians);
        float cy = MathF.Cos(eulerDegrees.Y * ToRadians), sy = MathF.Sin(eulerDegrees.Y * ToRadians);
        float cz = MathF.Cos(eulerDegrees.Z * ToRadians), sz = MathF.Sin(eulerDegrees.Z * ToRadians);
        // Ry · Rx · Rz, each the usual right-handed turn about its axis.
        _m00 = cy * cz + sy * sx * sz;
        _m01 = -cy * sz + sy * sx * cz;
        _m02 = sy * cx;
        _m10 = cx * sz;
        _m11 = cx * cz;
        _m12 = -sx;
        _m20 = -sy * cz + cy * sx * sz;
        _m21 = sy * sz + cy * sx * cz;
        _m22 = cy * cx;
    }

    public Vec3 Position { get; }
    public Vec3 EulerDegrees { get; }
    public Vec3 Scale { get; }

    public static Placement Identity { get; } = At(Vec3.Zero);

    public static Placement At(Vec3 position, Vec3 eulerDegrees = default) => new(position, eulerDegrees, new Vec3(1f, 1f, 1f));

    public static Placement At(Vec3 position, Vec3 eulerDegrees, Vec3 scale) => new(position, eulerDegrees, scale);

    /// <summary>Position + R · (scale ⊙ local).</summary>
    public Vec3 Point(Vec3 local) => Position + Rotate(Vec3.Scale(Scale, local));

    /// <summary>R · (local ÷ scale), normalised, so normals stay square to scaled surfaces.</summary>
    public Vec3 Normal(Vec3 local) => Rotate(new Vec3(local.X / Scale.X, local.Y / Scale.Y, local.Z / Scale.Z)).Normalized();

    /// <summary>The turn alone, without scale or position.</summary>
    public Vec3 Rotate(Vec3 v) => new(
        _m00 * v.X + _m01 * v.Y + _m02 * v.Z,
        _m10 * v.X + _m11 * v.Y + _m12 * v.Z,
        _m20 * v.X + _m21 * v.Y + _m22 * v.Z);

    public override string ToString() => $"at {Position} turned {EulerDegrees} scaled {Scale}";
}
