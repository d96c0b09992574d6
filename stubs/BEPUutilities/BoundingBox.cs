// Stand-in for BEPUutilities (BEPUphysics v1), written for this repository from what its callers use.
using System;

namespace BEPUutilities {
	public struct BoundingBox {
		public Vector3 Min;
		public Vector3 Max;

		public BoundingBox(Vector3 min, Vector3 max) {
			Min = min;
			Max = max;
		}

		/// <summary>True when the boxes overlap or touch.</summary>
		public bool Intersects(BoundingBox other) {
			return Min.X <= other.Max.X && Max.X >= other.Min.X
				&& Min.Y <= other.Max.Y && Max.Y >= other.Min.Y
				&& Min.Z <= other.Max.Z && Max.Z >= other.Min.Z;
		}

		public void Intersects(ref BoundingBox other, out bool intersects) {
			intersects = Intersects(other);
		}

		public static void CreateMerged(ref BoundingBox a, ref BoundingBox b, out BoundingBox merged) {
			merged = new BoundingBox(Vector3.Min(a.Min, b.Min), Vector3.Max(a.Max, b.Max));
		}

		/// <summary>Not in BEPU: grows the box to contain point.</summary>
		public void AddPoint(ref Vector3 point) {
			Min = Vector3.Min(Min, point);
			Max = Vector3.Max(Max, point);
		}

		/// <summary>Not in BEPU: makes the box center - halfExtents to center + halfExtents.</summary>
		public void Reset(ref Vector3 center, ref Vector3 halfExtents) {
			Min = center - halfExtents;
			Max = center + halfExtents;
		}
	}
}
