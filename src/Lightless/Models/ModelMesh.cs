using System;
using System.Collections.Generic;

namespace Lightless.Models {
	/// <summary>
	/// One point of a lathe profile. Radius is the distance from the model's up axis and
	/// height is the position along that axis. Group is the group the band starting here
	/// is drawn in.
	/// </summary>
	internal readonly struct ProfilePoint {
		public ProfilePoint(float radius, float height, int group, bool smooth = false) {
			Radius = radius;
			Height = height;
			Group = group;
			Smooth = smooth;
		}

		public float Radius { get; }
		public float Height { get; }
		public int Group { get; }

		/// <summary>
		/// Blend the normals of the bands on either side of this point, so the surface is
		/// shaded smoothly across it. Otherwise the point keeps a crease.
		/// </summary>
		public bool Smooth { get; }
	}

	/// <summary>
	/// Assembles a model from closed primitives, with one index list per group.
	/// </summary>
	internal sealed class MeshBuilder {
		/// <summary>
		/// The cross product's length is twice the triangle's area. Below this, the sign of its dot
		/// with the normals says nothing about facing, so the triangle is dropped and its vertices
		/// stay unreferenced.
		/// </summary>
		private const float MinArea = 1e-12f;

		private readonly List<Vec3> _positions;
		private readonly List<Vec3> _normals;
		private readonly List<int>[] _groups;

		public MeshBuilder(int groupCount) {
			_positions = new List<Vec3>();
			_normals = new List<Vec3>();
			_groups = CreateGroups(groupCount);
		}

		/// <summary>
		/// A surface of revolution about the model's up axis. A profile end at radius zero
		/// closes on the axis. Any other end is capped flat. Smooth points share a blended
		/// normal between their two bands.
		/// </summary>
		public MeshBuilder Lathe(IReadOnlyList<ProfilePoint> profile, int segments, Placement placement) {
			if (profile.Count < 2) {
				throw new ArgumentException("A lathe profile needs at least two points.", nameof(profile));
			}
			if (segments < 3) {
				throw new ArgumentOutOfRangeException(nameof(segments), "A lathe needs at least three segments.");
			}
			foreach (ProfilePoint point in profile) {
				if (point.Radius < 0f) {
					throw new ArgumentException("Profile radii cannot be negative.", nameof(profile));
				}
				CheckGroup(point.Group);
			}

			// The outward normal's radial and up parts, held per band. A band that is too
			// short, or that lies on the axis, has none.
			(float Radial, float Up)?[] normals = new (float Radial, float Up)?[profile.Count - 1];
			for (int i = 0; i < normals.Length; i++) {
				ProfilePoint a = profile[i];
				ProfilePoint b = profile[i + 1];
				float dr = b.Radius - a.Radius;
				float dh = b.Height - a.Height;
				float length = MathF.Sqrt(dr * dr + dh * dh);
				// A band shorter than this, or one lying on the axis, sweeps no area. It keeps no
				// normal and adds no triangles.
				if (length < 1e-7f || (a.Radius == 0f && b.Radius == 0f)) {
					continue;
				}
				// Turning the tangent (dr, dh) a quarter-turn gives (dh, -dr). A profile climbing
				// straight up gives (1, 0), pointing away from the axis. One running outward at a
				// fixed height gives (0, -1), facing down. So the side a normal faces follows the
				// profile's direction.
				normals[i] = (dh / length, -dr / length);
			}

			for (int i = 0; i < normals.Length; i++) {
				if (normals[i] is not { } bandNormal) {
					continue;
				}
				// A smooth end blends only with a neighbouring band that has a normal. At the
				// profile's ends, or next to a skipped band, it keeps this band's own normal.
				ProfilePoint low = profile[i];
				ProfilePoint high = profile[i + 1];
				(float, float) normalAtLow = low.Smooth && i > 0 && normals[i - 1] is { } previous ? Blend(previous, bandNormal) : bandNormal;
				(float, float) normalAtHigh = high.Smooth && i + 1 < normals.Length && normals[i + 1] is { } next ? Blend(bandNormal, next) : bandNormal;
				// Each band adds its own rings, so a point shared by two bands gets duplicate
				// vertices and a crease costs nothing extra.
				AddBand(low, high, normalAtLow, normalAtHigh, low.Group, segments, placement);
			}

			ProfilePoint first = profile[0];
			ProfilePoint last = profile[profile.Count - 1];
			// The first end is capped facing down and the last facing up, whatever their heights.
			if (first.Radius > 0f) {
				AddCap(first, -1f, first.Group, segments, placement);
			}
			if (last.Radius > 0f) {
				AddCap(last, 1f, last.Group, segments, placement);
			}

			return this;
		}

		/// <summary>
		/// An axis-aligned box with each face shaded flat.
		/// </summary>
		public MeshBuilder Box(int group, Vec3 size, Placement placement) {
			CheckGroup(group);
			Vec3 h = size * 0.5f;
			for (int axis = 0; axis < 3; axis++) {
				for (int sign = -1; sign <= 1; sign += 2) {
					Vec3 outward = Axis(axis) * sign;
					Vec3 u = Axis((axis + 1) % 3);
					Vec3 v = Axis((axis + 2) % 3);
					Vec3 centre = Vec3.Scale(outward, h);
					Vec3 eu = Vec3.Scale(u, h);
					Vec3 ev = Vec3.Scale(v, h);
					// Corners in order around the face.
					Vec3[] corners = new[] { centre - eu - ev, centre + eu - ev, centre + eu + ev, centre - eu + ev };
					// Each face has four vertices of its own, all carrying the face's normal, so
					// the edges stay sharp.
					int first = _positions.Count;
					foreach (Vec3 c in corners) {
						Add(placement.Point(c), placement.Normal(outward));
					}
					// AddTriangle settles the winding, so the corners only need to run around the
					// face.
					AddTriangle(group, first, first + 1, first + 2);
					AddTriangle(group, first, first + 2, first + 3);
				}
			}
			return this;
		}

		public ModelMesh Build() {
			int[][] groups = new int[_groups.Length][];
			for (int i = 0; i < groups.Length; i++) {
				// ToArray copies, so a built mesh does not change if the builder adds more.
				groups[i] = _groups[i].ToArray();
			}
			return new ModelMesh(_positions.ToArray(), _normals.ToArray(), groups);
		}

		private void AddBand(ProfilePoint a, ProfilePoint b, (float Radial, float Up) normalA, (float Radial, float Up) normalB, int group, int segments, Placement placement) {
			// Bands with both ends on the axis get no normal and never reach here, so at most one
			// end has radius zero.
			if (a.Radius > 0f && b.Radius > 0f) {
				int ringA = AddRing(a, normalA, segments, placement);
				int ringB = AddRing(b, normalB, segments, placement);
				for (int j = 0; j < segments; j++) {
					// Wraps the last segment back to the ring's first vertex.
					int jn = (j + 1) % segments;
					AddTriangle(group, ringA + j, ringB + j, ringA + jn);
					AddTriangle(group, ringA + jn, ringB + j, ringB + jn);
				}
			} else {
				// One end reaches the axis, so its ring closes to a single point and the band is a fan.
				ProfilePoint apex = a.Radius > 0f ? b : a;
				ProfilePoint rim = a.Radius > 0f ? a : b;
				int ring = AddRing(rim, a.Radius > 0f ? normalA : normalB, segments, placement);
				(float Radial, float Up) rimNormal = a.Radius > 0f ? normalB : normalA;
				// Each gore gets its own apex vertex at the same point, aimed at the gore's middle
				// angle. With 8 segments, gore 0 faces 22.5 degrees and gore 1 faces 67.5.
				for (int j = 0; j < segments; j++) {
					int jn = (j + 1) % segments;
					// Aim the vertex at the middle of the gore between its two rim vertices.
					float angle = (j + 0.5f) * 2f * MathF.PI / segments;
					int vertex = _positions.Count;
					Add(placement.Point(new Vec3(0f, apex.Height, 0f)), placement.Normal(Around(rimNormal, angle)));
					AddTriangle(group, ring + j, vertex, ring + jn);
				}
			}
		}

		private void AddCap(ProfilePoint rim, float facing, int group, int segments, Placement placement) {
			Vec3 faceNormal = new Vec3(0f, facing, 0f);
			// The cap has its own centre and rim vertices with the flat normal, so its edge stays
			// creased against the band.
			int centre = _positions.Count;
			Add(placement.Point(new Vec3(0f, rim.Height, 0f)), placement.Normal(faceNormal));
			int ring = _positions.Count;
			for (int i = 0; i < segments; i++) {
				// These are the same angles AddRing uses, so the cap's rim lies on the band's
				// ring.
				float angle = i * 2f * MathF.PI / segments;
				Vec3 p = new Vec3(rim.Radius * MathF.Cos(angle), rim.Height, rim.Radius * MathF.Sin(angle));
				Add(placement.Point(p), placement.Normal(faceNormal));
			}
			for (int i = 0; i < segments; i++) {
				AddTriangle(group, centre, ring + i, ring + (i + 1) % segments);
			}
		}

		private int AddRing(ProfilePoint point, (float Radial, float Up) normal, int segments, Placement placement) {
			int first = _positions.Count;
			for (int i = 0; i < segments; i++) {
				float angle = i * 2f * MathF.PI / segments;
				Vec3 p = new Vec3(point.Radius * MathF.Cos(angle), point.Height, point.Radius * MathF.Sin(angle));
				Add(placement.Point(p), placement.Normal(Around(normal, angle)));
			}
			return first;
		}

		private void Add(Vec3 position, Vec3 normal) {
			_positions.Add(position);
			_normals.Add(normal);
		}

		private void AddTriangle(int group, int a, int b, int c) {
			Vec3 geometric = Vec3.Cross(_positions[b] - _positions[a], _positions[c] - _positions[a]);
			if (geometric.Length < MinArea) {
				return;
			}
			// Wind the triangle to face the way its vertex normals point.
			Vec3 shading = _normals[a] + _normals[b] + _normals[c];
			// A triangle whose summed normals are at a right angle to it keeps the order it was
			// given.
			if (Vec3.Dot(geometric, shading) >= 0f) {
				_groups[group].AddRange(new[] { a, b, c });
			} else {
				_groups[group].AddRange(new[] { a, c, b });
			}
		}

		private void CheckGroup(int group) {
			if (group < 0 || group >= _groups.Length) {
				throw new ArgumentOutOfRangeException(nameof(group), $"Group {group} is not one of the model's {_groups.Length} groups.");
			}
		}

		private static Vec3 Around((float Radial, float Up) normal, float angle) {
			// At angle zero the radial part lies along +X, and at a quarter-turn along +Z.
			return new Vec3(normal.Radial * MathF.Cos(angle), normal.Up, normal.Radial * MathF.Sin(angle)).Normalized();
		}

		private static (float, float) Blend((float Radial, float Up) a, (float Radial, float Up) b) {
			float radial = a.Radial + b.Radial;
			float up = a.Up + b.Up;
			float length = MathF.Sqrt(radial * radial + up * up);
			// Normals (1, 0) and (0, 1) blend to about (0.707, 0.707). Opposite normals cancel,
			// and then the first is kept.
			return length > 1e-6f ? (radial / length, up / length) : a;
		}

		private static Vec3 Axis(int axis) {
			return axis switch {
				0 => new Vec3(1f, 0f, 0f),
				1 => new Vec3(0f, 1f, 0f),
				_ => new Vec3(0f, 0f, 1f),
			};
		}

		private static List<int>[] CreateGroups(int count) {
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

	/// <summary>
	/// The two bones a vertex follows and its weight on each. The weights sum to one and
	/// the heavier bone comes first. A rigid vertex names one bone twice, with all of the
	/// weight on the first.
	/// </summary>
	internal readonly struct BoneWeights {
		private BoneWeights(int first, float firstWeight, int second, float secondWeight) {
			First = first;
			FirstWeight = firstWeight;
			Second = second;
			SecondWeight = secondWeight;
		}

		public int First { get; }
		public float FirstWeight { get; }
		public int Second { get; }
		public float SecondWeight { get; }

		public static BoneWeights Rigid(int bone) {
			return new BoneWeights(bone, 1f, bone, 0f);
		}

		public static BoneWeights Blend(int from, int to, float toward) {
			// Blend(2, 5, 0.7) gives bone 5 at 0.7, then bone 2 at 0.3. At exactly 0.5 the from
			// bone comes first.
			float t = Math.Clamp(toward, 0f, 1f);
			if (from == to || t <= 0f) {
				return Rigid(from);
			}
			if (t >= 1f) {
				return Rigid(to);
			}
			return t > 0.5f ? new BoneWeights(to, t, from, 1f - t) : new BoneWeights(from, 1f - t, to, t);
		}
	}
}
