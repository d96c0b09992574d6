// Stand-in for BEPUutilities (BEPUphysics v1), written for this repository from what its callers use.
// Right-handed: Forward is (0,0,-1), Backward (0,0,1), Up (0,1,0).
using System;

namespace BEPUutilities {
	/// <summary>
	/// Three-component float vector with arithmetic, dot and cross products, component-wise min and
	/// max, distances and exact component-wise equality, in ref/out and by-value forms. Normalize
	/// leaves a zero vector at zero here, whereas BEPU's divides by the zero length and gives NaN
	/// components.
	/// </summary>
	public struct Vector3 : IEquatable<Vector3> {
		public float X;
		public float Y;
		public float Z;

		public Vector3(float x, float y, float z) {
			X = x;
			Y = y;
			Z = z;
		}

		public static Vector3 Zero { get { return new Vector3(); } }
		public static Vector3 Up { get { return new Vector3(0, 1, 0); } }
		public static Vector3 Down { get { return new Vector3(0, -1, 0); } }
		public static Vector3 Backward { get { return new Vector3(0, 0, 1); } }

		public float LengthSquared() { return X * X + Y * Y + Z * Z; }
		public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }

		/// <summary>Scales to unit length; a zero vector stays zero.</summary>
		public void Normalize() {
			float length = Length();
			if (length > 0f) {
				float inverse = 1f / length;
				X *= inverse;
				Y *= inverse;
				Z *= inverse;
			}
		}

		public static Vector3 Normalize(Vector3 v) {
			v.Normalize();
			return v;
		}

		/// <summary>Not in BEPU: sets all components to zero.</summary>
		public void Clear() {
			X = 0;
			Y = 0;
			Z = 0;
		}

		public static float Dot(Vector3 a, Vector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

		public static Vector3 Cross(Vector3 a, Vector3 b) {
			return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
		}
		public static void Cross(ref Vector3 a, ref Vector3 b, out Vector3 result) { result = Cross(a, b); }

		public static void Add(ref Vector3 a, ref Vector3 b, out Vector3 result) { result = new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static void Subtract(ref Vector3 a, ref Vector3 b, out Vector3 result) { result = new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static void Multiply(ref Vector3 v, float scale, out Vector3 result) { result = new Vector3(v.X * scale, v.Y * scale, v.Z * scale); }

		public static float DistanceSquared(Vector3 a, Vector3 b) { return (a - b).LengthSquared(); }
		public static float Distance(Vector3 a, Vector3 b) { return (a - b).Length(); }

		public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)); }
		public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)); }

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static Vector3 operator -(Vector3 v) { return new Vector3(-v.X, -v.Y, -v.Z); }
		public static Vector3 operator *(Vector3 v, float f) { return new Vector3(v.X * f, v.Y * f, v.Z * f); }
		/// <summary>Component-wise product.</summary>
		public static Vector3 operator *(Vector3 a, Vector3 b) { return new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z); }

		public static bool operator ==(Vector3 a, Vector3 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
		public bool Equals(Vector3 other) { return this == other; }
		public override bool Equals(object obj) { return obj is Vector3 v && this == v; }
		public override int GetHashCode() { return HashCode.Combine(X, Y, Z); }
		public override string ToString() { return "{" + X + ", " + Y + ", " + Z + "}"; }
	}
}
