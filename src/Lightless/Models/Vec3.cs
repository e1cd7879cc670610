using System;
using System.Globalization;

namespace Lightless.Models;

/// <summary>A point or direction in model space, free of the engine's own vector.</summary>
internal readonly struct Vec3
{
    public Vec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float X { get; }
    public float Y { get; }
    public float Z { get; }

    public static Vec3 Zero => default;
    public static Vec3 Up => new(0f, 1f, 0f);

    public float Length => MathF.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>This direction at unit length; a zero vector stays zero.</summary>
    public Vec3 Normalized()
    {
        float length = Length;
        return length > 0f ? this / length : Zero;
    }

    public static float Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>The usual right-handed product: Cross(X, Y) is Z.</summary>
    public static Vec3 Cross(Vec3 a, Vec3 b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    /// <summary>Component by component.</summary>
    public static Vec3 Scale(Vec3 a, Vec3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator *(Vec3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vec3 operator /(Vec3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);

    /// <summary>Logged, so the same in every locale: "(0.06, 0.23, -0.075)".</summary>
    public override string ToString() => $"({Format(X)}, {Format(Y)}, {Format(Z)})";

    internal static string Format(float value)
    {
        string text = value.ToString("0.####", CultureInfo.InvariantCulture);
        // A tiny negative rounds to "-0".
        return text == "-0" ? "0" : text;
    }
}

/// <summary>A texture coordinate.</summary>
internal readonly struct Vec2
{
    public Vec2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public float X { get; }
    public float Y { get; }

    public override string ToString() => $"({Vec3.Format(X)}, {Vec3.Format(Y)})";
}
