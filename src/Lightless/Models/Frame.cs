using System;

namespace Lightless.Models {
	/// <summary>
	/// A rigid frame made of an origin and three axes. It carries points and directions
	/// between a bone's own space and model space.
	/// </summary>
	internal readonly struct Frame {
		private Frame(Vec3 origin, Vec3 x, Vec3 y, Vec3 z) {
			Origin = origin;
			X = x;
			Y = y;
			Z = z;
		}

		public Vec3 Origin { get; }
		public Vec3 X { get; }
		public Vec3 Y { get; }
		public Vec3 Z { get; }

		public static Frame Identity => new Frame(Vec3.Zero, new Vec3(1f, 0f, 0f), Vec3.Up, new Vec3(0f, 0f, 1f));

		/// <summary>
		/// A frame whose Y is the aim, normalised, and whose Z is the hint made
		/// perpendicular to it. X completes the frame. A zero aim falls back to world up.
		/// </summary>
		public static Frame Aim(Vec3 origin, Vec3 aim, Vec3 hint) {
			Vec3 forward = Unit(aim, Vec3.Up);
			Vec3 across = Orthogonal(hint, forward);
			// Y × Z gives X, as in the identity frame, so every frame built keeps the same
			// handedness.
			return new Frame(origin, Vec3.Cross(forward, across), forward, across);
		}

		/// <summary>
		/// A frame whose Z is the forward given, normalised, and whose Y is the up hint made
		/// perpendicular to it. A zero forward falls back to world Z. A hint along the
		/// forward falls back to another perpendicular axis.
		/// </summary>
		public static Frame Look(Vec3 origin, Vec3 forward, Vec3 upHint) {
			Vec3 front = Unit(forward, new Vec3(0f, 0f, 1f));
			Vec3 up = Orthogonal(upHint, front);
			// As in Aim, X is Y × Z.
			return new Frame(origin, Vec3.Cross(up, front), up, front);
		}

		public Vec3 ToWorld(Vec3 local) {
			return Origin + X * local.X + Y * local.Y + Z * local.Z;
		}

		public Vec3 DirectionToWorld(Vec3 local) {
			return X * local.X + Y * local.Y + Z * local.Z;
		}

		/// <summary>
		/// Dot products undo ToWorld only because the axes are unit length and mutually
		/// perpendicular. The constructor is private, and Identity, Aim and Look keep this true.
		/// </summary>
		public Vec3 ToLocal(Vec3 world) {
			Vec3 d = world - Origin;
			return new Vec3(Vec3.Dot(d, X), Vec3.Dot(d, Y), Vec3.Dot(d, Z));
		}

		/// <summary>
		/// A row-major homogeneous matrix that takes model space into this frame. It is used
		/// as a skin's bindpose.
		/// </summary>
		public float[] InverseMatrix() {
			// The rows are the axes, and the last column is minus each axis dotted with the
			// origin, so the origin maps to zero.
			return new[] {
				X.X,           X.Y,           X.Z,           -Vec3.Dot(X, Origin),
				Y.X,           Y.Y,           Y.Z,           -Vec3.Dot(Y, Origin),
				Z.X,           Z.Y,           Z.Z,           -Vec3.Dot(Z, Origin),
				0f,            0f,            0f,            1f,
			};
		}

		/// <summary>
		/// A vector turned about a unit axis by degrees, using Rodrigues' formula.
		/// </summary>
		public static Vec3 Turn(Vec3 v, Vec3 axis, float degrees) {
			// The axis must be unit length. Turning (1, 0, 0) by 90 degrees about (0, 1, 0) gives
			// (0, 0, -1).
			float angle = degrees * MathF.PI / 180f;
			float cos = MathF.Cos(angle);
			float sin = MathF.Sin(angle);
			return v * cos + Vec3.Cross(axis, v) * sin + axis * (Vec3.Dot(axis, v) * (1f - cos));
		}

		private static Vec3 Unit(Vec3 v, Vec3 fallback) {
			float length = v.Length;
			return length > 1e-6f ? v / length : fallback;
		}

		// The hint with whatever is along the other axis already removed; if the hint is
		// along or against it there is nothing to be had, and any perpendicular will do.
		private static Vec3 Orthogonal(Vec3 hint, Vec3 along) {
			Vec3 across = hint - along * Vec3.Dot(hint, along);
			// The threshold grows with the hint's length, so a long hint lying nearly along the
			// axis still counts as along it.
			if (across.Length > 1e-4f * MathF.Max(1f, hint.Length)) {
				return across.Normalized();
			}
			// A unit axis with both |X| and |Y| at 0.6 or more has |Z| of at most about 0.53, so
			// the axis picked is never nearly parallel to it.
			Vec3 other = MathF.Abs(along.X) < 0.6f
				? new Vec3(1f, 0f, 0f)
				: MathF.Abs(along.Y) < 0.6f
					? Vec3.Up
					: new Vec3(0f, 0f, 1f);
			return (other - along * Vec3.Dot(other, along)).Normalized();
		}
	}
}
