using System;
using System.Collections.Generic;

namespace Lightless.Models;

/// <summary>How a model is fitted onto its source item. Set with an object initializer.</summary>
internal sealed class ModelFit
{
    /// <summary>Euler degrees, the engine's convention.</summary>
    public Vec3 Rotation { get; init; }

    /// <summary>A share of the source's longest side when MatchSourceSize, else an absolute scale.</summary>
    public float Scale { get; init; } = 1f;
    public bool MatchSourceSize { get; init; } = true;

    public FitAnchor Anchor { get; init; }

    /// <summary>The model-space point put on the anchor.</summary>
    public Vec3 AnchorPoint { get; init; }

    /// <summary>Added to the anchor, in item-root space.</summary>
    public Vec3 Offset { get; init; }

    public ColliderShape Collider { get; init; }
    public float ColliderScale { get; init; } = 1f;
    public Vec3 IconRotation { get; init; }
    public bool HideOtherLooks { get; init; }
    public IReadOnlyList<ChildPoint> ChildPoints { get; init; } = Array.Empty<ChildPoint>();
    public GripPose? GripRight { get; init; }
    public GripPose? GripLeft { get; init; }
}

/// <summary>A model made in code: its mesh, one material group per mesh group, and its fit.</summary>
internal sealed class ItemModel
{
    private readonly Rgb[] _colours;

    public ItemModel(string name, IReadOnlyList<ModelGroup> groups, ModelMesh mesh, ModelFit fit)
    {
        if (groups.Count != mesh.GroupCount)
        {
            throw new ArgumentException($"Model {name} has {groups.Count} groups for a mesh with {mesh.GroupCount}.", nameof(groups));
        }
        Name = name;
        Groups = groups;
        Mesh = mesh;
        Fit = fit;
        _colours = new Rgb[groups.Count];
        for (int i = 0; i < _colours.Length; i++)
        {
            _colours[i] = groups[i].Colour;
        }
    }

    public string Name { get; }
    public IReadOnlyList<ModelGroup> Groups { get; }
    public ModelMesh Mesh { get; }
    public ModelFit Fit { get; }

    /// <summary>The groups' colours in order.</summary>
    public IReadOnlyList<Rgb> Colours => _colours;
}

/// <summary>A model fitted to a source item, from ModelFitting.</summary>
internal sealed class FittedModel
{
    internal FittedModel(ModelMesh mesh, ColliderSpec collider, Placement placement, FitAnchor anchorUsed)
    {
        Mesh = mesh;
        Collider = collider;
        Placement = placement;
        AnchorUsed = anchorUsed;
    }

    /// <summary>Already in item-root space.</summary>
    public ModelMesh Mesh { get; }
    public ColliderSpec Collider { get; }

    /// <summary>Model space to item-root space.</summary>
    public Placement Placement { get; }
    public FitAnchor AnchorUsed { get; }
}
