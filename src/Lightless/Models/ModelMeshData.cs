using System;
using System.Collections.Generic;

namespace Lightless.Models;

/// <summary>
/// A finished model: positions with one normal each, and a triangle index list per group.
/// Immutable; its builders are in ModelMesh.cs and SkinnedModelMesh.cs.
/// </summary>
internal sealed class ModelMesh
{
    private readonly Vec3[] _positions;
    private readonly Vec3[] _normals;
    private readonly int[][] _groups;

    /// <summary>
    /// The arrays are held as given, so the caller must not change them afterwards. The
    /// builders always hand over fresh ones.
    /// </summary>
    public ModelMesh(Vec3[] positions, Vec3[] normals, int[][] groups)
    {
        if (normals.Length != positions.Length)
        {
            throw new ArgumentException("Every position needs a normal.", nameof(normals));
        }
        if (groups.Length < 1)
        {
            throw new ArgumentException("A model needs at least one group.", nameof(groups));
        }
        int count = 0;
        foreach (int[] group in groups)
        {
            if (group.Length % 3 != 0)
            {
                throw new ArgumentException("A group's indices must come in threes.", nameof(groups));
            }
            foreach (int index in group)
            {
                if (index < 0 || index >= positions.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(groups), $"Index {index} is not one of the {positions.Length} vertices.");
                }
            }
            count += group.Length / 3;
        }

        _positions = positions;
        _normals = normals;
        _groups = groups;
        TriangleCount = count;
        Bounds = Bounds3.Of(positions);
    }

    public IReadOnlyList<Vec3> Positions => _positions;
    public IReadOnlyList<Vec3> Normals => _normals;
    public int GroupCount => _groups.Length;
    public int TriangleCount { get; }

    /// <summary>The box round every position; a box at the origin for an empty mesh.</summary>
    public Bounds3 Bounds { get; }

    /// <summary>The group's triangles, three indices each.</summary>
    public IReadOnlyList<int> Triangles(int group) => _groups[group];

    /// <summary>The same triangles with every vertex taken through the placement.</summary>
    public ModelMesh Placed(Placement placement)
    {
        Vec3[] positions = new Vec3[_positions.Length];
        Vec3[] normals = new Vec3[_normals.Length];
        for (int i = 0; i < positions.Length; i++)
        {
            positions[i] = placement.Point(_positions[i]);
            normals[i] = placement.Normal(_normals[i]);
        }
        // The triangles never change, so the placed mesh shares them.
        return new ModelMesh(positions, normals, _groups);
    }
}
