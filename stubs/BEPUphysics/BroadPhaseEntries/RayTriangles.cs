// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
using System;
using BEPUutilities;

namespace BEPUphysics.BroadPhaseEntries {
	static class RayTriangles {
		/// <summary>
		/// Double-sided ray/triangle test (Moller-Trumbore). T in [0, maximumT]; the normal faces
		/// back towards the ray origin. Degenerate triangles never hit.
		/// </summary>
		internal static bool Test(ref Ray ray, ref Vector3 a, ref Vector3 b, ref Vector3 c, float maximumT, out RayHit hit) {
			hit = new RayHit();
			Vector3 ab = b - a;
			Vector3 ac = c - a;
			Vector3 p = Vector3.Cross(ray.Direction, ac);
			float determinant = Vector3.Dot(ab, p);
			if (Math.Abs(determinant) < 1e-12f) {
				return false;
			}
			float inverse = 1f / determinant;
			Vector3 s = ray.Position - a;
			float u = Vector3.Dot(s, p) * inverse;
			if (u < 0f || u > 1f) {
				return false;
			}
			Vector3 q = Vector3.Cross(s, ab);
			float v = Vector3.Dot(ray.Direction, q) * inverse;
			if (v < 0f || u + v > 1f) {
				return false;
			}
			float t = Vector3.Dot(ac, q) * inverse;
			if (t < 0f || t > maximumT) {
				return false;
			}
			Vector3 normal = Vector3.Normalize(Vector3.Cross(ab, ac));
			if (Vector3.Dot(normal, ray.Direction) > 0f) {
				normal = -normal;
			}
			hit.T = t;
			hit.Location = ray.Position + ray.Direction * t;
			hit.Normal = normal;
			return true;
		}

		/// <summary>Parameter range [enter, exit] of the ray inside box, clipped to [0, maximumT]; false if it misses.</summary>
		internal static bool Clip(ref Ray ray, ref BoundingBox box, float maximumT, out float enter, out float exit) {
			enter = 0f;
			exit = maximumT;
			for (int i = 0; i < 3; i++) {
				float o = i == 0 ? ray.Position.X : i == 1 ? ray.Position.Y : ray.Position.Z;
				float d = i == 0 ? ray.Direction.X : i == 1 ? ray.Direction.Y : ray.Direction.Z;
				float min = i == 0 ? box.Min.X : i == 1 ? box.Min.Y : box.Min.Z;
				float max = i == 0 ? box.Max.X : i == 1 ? box.Max.Y : box.Max.Z;
				if (d == 0f) {
					if (o < min || o > max) {
						return false;
					}
					continue;
				}
				float t1 = (min - o) / d;
				float t2 = (max - o) / d;
				if (t1 > t2) {
					float swap = t1;
					t1 = t2;
					t2 = swap;
				}
				enter = Math.Max(enter, t1);
				exit = Math.Min(exit, t2);
				if (enter > exit) {
					return false;
				}
			}
			return true;
		}
	}
}
