namespace Lightless.Models;

/// <summary>One material of a model. The hint picks a source material by name or shader.</summary>
internal readonly record struct ModelGroup(string Name, Rgb Colour, string? MaterialHint = null);

/// <summary>A child of the item, by path, moved to a point in model space.</summary>
internal readonly record struct ChildPoint(string Path, Vec3 Point);

/// <summary>A hand grip's local pose on the item.</summary>
internal readonly struct GripPose
{
    public GripPose(Vec3 position, Vec3 eulerDegrees)
    {
        Position = position;
        EulerDegrees = eulerDegrees;
    }

    public Vec3 Position { get; }
    public Vec3 EulerDegrees { get; }
}
