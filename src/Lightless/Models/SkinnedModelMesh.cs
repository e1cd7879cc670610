using System;
using System.Collections.Generic;

namespace Lightless.Models {
	/// <summary>
	/// A model that is deformed bone by bone. It holds the geometry and shading, UVs and
	/// vertex colours. It also holds each vertex's bone weights and the bones' rest frames.
	/// </summary>
	internal sealed class SkinnedModelMesh {
		private readonly Vec2[] _uvs;
		private readonly Rgb[] _colours;
		private readonly BoneWeights[] _weights;
		private readonly Frame[] _rest;

		/// <summary>
		/// Only the per-vertex streams are checked against the vertex count. The builder checks
		/// bone indices as vertices are added.
		/// </summary>
		public SkinnedModelMesh(ModelMesh mesh, Vec2[] uvs, Rgb[] colours, BoneWeights[] weights, Frame[] rest) {
			if (uvs.Length != mesh.Positions.Count) {
				throw new ArgumentException("Every vertex needs a UV.", nameof(uvs));
			}
			if (colours.Length != mesh.Positions.Count) {
				throw new ArgumentException("Every vertex needs a colour.", nameof(colours));
			}
			if (weights.Length != mesh.Positions.Count) {
				throw new ArgumentException("Every vertex needs its weights.", nameof(weights));
			}
			Mesh = mesh;
			// The arrays are held as given. Build always hands over fresh ones.
			_uvs = uvs;
			_colours = colours;
			_weights = weights;
			_rest = rest;
		}

		public ModelMesh Mesh { get; }
		public IReadOnlyList<Vec2> Uvs => _uvs;
		public IReadOnlyList<Rgb> Colours => _colours;
		public IReadOnlyList<BoneWeights> Weights => _weights;
		public IReadOnlyList<Frame> Rest => _rest;
		public int BoneCount => _rest.Length;

		/// <summary>
		/// The matrix that takes model space into a bone's own space at rest.
		/// </summary>
		public float[] Bindpose(int bone) {
			// A bone index outside the rest frames throws IndexOutOfRangeException.
			return _rest[bone].InverseMatrix();
		}
	}

	/// <summary>
	/// Builds a <see cref="SkinnedModelMesh"/> from surfaces authored in their bones' own
	/// spaces.
	/// </summary>
	internal sealed class SkinnedMeshBuilder {
		private readonly IReadOnlyList<Frame> _rest;
		private const float MinArea = 1e-12f;

		private readonly List<Vec3> _positions;
		private readonly List<Vec3> _normals;
		private readonly List<Vec2> _uvs;
		private readonly List<Rgb> _colours;
		private readonly List<BoneWeights> _weights;
		private readonly List<int>[] _groups;

		public SkinnedMeshBuilder(int groupCount, IReadOnlyList<Frame> rest) {
			// The rest list is read when surfaces are added but copied only in Build. A frame
			// changed in between leaves earlier vertices placed by the old one.
			_rest = rest;
			_positions = new List<Vec3>();
			_normals = new List<Vec3>();
			_uvs = new List<Vec2>();
			_colours = new List<Rgb>();
			_weights = new List<BoneWeights>();
			_groups = Groups(groupCount);
		}

		/// <summary>
		/// Adds a surface whose positions and normals are in one bone's own space. The
		/// callback weighs each vertex from its position in that space. Each triangle
		/// names three vertices and a group.
		/// </summary>
		/// <remarks>
		/// Every triangle is wound to face the way its vertex normals point. A sliver-thin
		/// one is dropped.
		/// </remarks>
		public SkinnedMeshBuilder AddSurface(int bone, IReadOnlyList<Vec3> positions, IReadOnlyList<Vec3> normals, IReadOnlyList<Vec2> uvs,
			IReadOnlyList<Rgb> colours, IReadOnlyList<(int, int, int, int)> triangles, Func<Vec3, BoneWeights> weigh) {
			CheckBone(bone);
			if (positions.Count != normals.Count || positions.Count != uvs.Count || positions.Count != colours.Count) {
				throw new ArgumentException("Surface vertex streams must have the same length.");
			}
			Frame frame = _rest[bone];
			// Triangle indices count from this surface's first vertex, so each surface is indexed
			// on its own.
			int first = _positions.Count;
			for (int i = 0; i < positions.Count; i++) {
				Vec3 local = positions[i];
				// The callback sees the position in bone space, before it is moved into model
				// space.
				AddVertex(frame, local, normals[i], uvs[i], colours[i], weigh(local));
			}
			foreach ((int a, int b, int c, int group) in triangles) {
				// A bad group throws after this surface's vertices have already been added.
				if (group < 0 || group >= _groups.Length) {
					throw new ArgumentOutOfRangeException(nameof(triangles), $"Group {group} is not one of the model's {_groups.Length} groups.");
				}
				int ia = first + a;
				int ib = first + b;
				int ic = first + c;
				Vec3 geometric = Vec3.Cross(_positions[ib] - _positions[ia], _positions[ic] - _positions[ia]);
				// A sliver-thin triangle is dropped, by the same rule as in MeshBuilder.
				if (geometric.Length < MinArea) {
					continue;
				}
				Vec3 shading = _normals[ia] + _normals[ib] + _normals[ic];
				if (Vec3.Dot(geometric, shading) >= 0f) {
					_groups[group].AddRange(new[] { ia, ib, ic });
				} else {
					_groups[group].AddRange(new[] { ia, ic, ib });
				}
			}

			return this;
		}

		public SkinnedModelMesh Build() {
			int[][] groups = new int[_groups.Length][];
			for (int i = 0; i < groups.Length; i++) {
				groups[i] = _groups[i].ToArray();
			}
			Frame[] rest = new Frame[_rest.Count];
			for (int i = 0; i < rest.Length; i++) {
				rest[i] = _rest[i];
			}
			return new SkinnedModelMesh(new ModelMesh(_positions.ToArray(), _normals.ToArray(), groups), _uvs.ToArray(), _colours.ToArray(), _weights.ToArray(), rest);
		}

		private void CheckBone(int bone) {
			if (bone < 0 || bone >= _rest.Count) {
				throw new ArgumentOutOfRangeException(nameof(bone), $"Bone {bone} is not one of the {_rest.Count} bones.");
			}
		}

		private void AddVertex(Frame frame, Vec3 local, Vec3 localNormal, Vec2 uv, Rgb colour, BoneWeights weights) {
			// Both bones are checked, including a rigid vertex's second bone, which repeats the
			// first.
			if (weights.First < 0 || weights.First >= _rest.Count || weights.Second < 0 || weights.Second >= _rest.Count) {
				throw new ArgumentOutOfRangeException(nameof(weights), "A vertex weight names a bone the model does not have.");
			}
			_positions.Add(frame.ToWorld(local));
			// Rest frames have unit perpendicular axes, so normalising matters only for a normal
			// given at another length.
			_normals.Add(frame.DirectionToWorld(localNormal).Normalized());
			_uvs.Add(uv);
			_colours.Add(colour);
			_weights.Add(weights);
		}

		private static List<int>[] Groups(int count) {
			if (count < 1) {
				throw new ArgumentOutOfRangeException(nameof(count), "A model needs at least one group.");
			}
			List<int>[] groups = new List<int>[count];
			for (int i = 0; i < count; i++) {
				groups[i] = new List<int>();
			}
			return groups;
		}
	}
}
