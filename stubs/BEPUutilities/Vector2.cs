// Stand-in for BEPUutilities (BEPUphysics v1), written for this repository from what its callers use.
using System;

namespace BEPUutilities {
	/// <summary>
	/// Two-component float vector with arithmetic, length and exact component-wise equality;
	/// Normalize leaves a zero vector at zero here, whereas BEPU's divides by the zero length and
	/// gives NaN components.
	/// </summary>
	public struct Vector2 : IEquatable<Vector2> {
		public float X;
		public float Y;

		public Vector2(float x, float y) {
			X = x;
			Y = y;
		}

		public static Vector2 Zero { get { return new Vector2(); } }

		public float LengthSquared() { return X * X + Y * Y; }
		public float Length() { return (float)Math.Sqrt(X * X + Y * Y); }

		/// <summary>Scales to unit length; a zero vector stays zero.</summary>
		public void Normalize() {
			float length = Length();
			if (length > 0f) {
				float inverse = 1f / length;
				X *= inverse;
				Y *= inverse;
			}
		}

		public static Vector2 Normalize(Vector2 v) {
			v.Normalize();
			return v;
		}

		public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.X + b.X, a.Y + b.Y); }
		public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.X - b.X, a.Y - b.Y); }
		public static Vector2 operator -(Vector2 v) { return new Vector2(-v.X, -v.Y); }
		public static Vector2 operator *(Vector2 v, float f) { return new Vector2(v.X * f, v.Y * f); }

		public static bool operator ==(Vector2 a, Vector2 b) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
		public bool Equals(Vector2 other) { return this == other; }
		public override bool Equals(object obj) { return obj is Vector2 v && this == v; }
		public override int GetHashCode() { return HashCode.Combine(X, Y); }
		public override string ToString() { return "{" + X + ", " + Y + "}"; }
	}
}
