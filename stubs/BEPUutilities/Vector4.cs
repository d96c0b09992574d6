// Stand-in for BEPUutilities (BEPUphysics v1), written for this repository from what its callers use.
using System;

namespace BEPUutilities {
	/// <summary>
	/// Components and equality only; BEPUutilities' Vector4 also has arithmetic, Dot and Length.
	/// </summary>
	public struct Vector4 : IEquatable<Vector4> {
		public float X;
		public float Y;
		public float Z;
		public float W;

		public Vector4(float x, float y, float z, float w) {
			X = x;
			Y = y;
			Z = z;
			W = w;
		}

		public static bool operator ==(Vector4 a, Vector4 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }
		public static bool operator !=(Vector4 a, Vector4 b) { return !(a == b); }
		public bool Equals(Vector4 other) { return this == other; }
		public override bool Equals(object obj) { return obj is Vector4 v && this == v; }
		public override int GetHashCode() { return HashCode.Combine(X, Y, Z, W); }
		public override string ToString() { return "{" + X + ", " + Y + ", " + Z + ", " + W + "}"; }
	}
}
