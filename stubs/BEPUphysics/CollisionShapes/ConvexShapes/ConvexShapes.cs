// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
// Each shape is centred on its local origin, with its long axis along local Y.
using System;
using BEPUutilities;

namespace BEPUphysics.CollisionShapes.ConvexShapes {
	public abstract class ConvexShape : EntityShape {
		/// <summary>True when the local point is inside or on the shape.</summary>
		internal abstract bool Contains(Vector3 p);

		/// <summary>First entry t in [0, maximumT] of the local ray o + t d from outside, with the outward local normal.</summary>
		internal abstract bool LocalRayTest(Vector3 o, Vector3 d, float maximumT, out float t, out Vector3 normal);

		/// <summary>A ray starting inside the shape hits at T = 0, with the normal opposite the ray.</summary>
		internal override bool RayTest(ref Ray ray, ref RigidTransform transform, float maximumT, out RayHit hit) {
			hit = new RayHit();
			Quaternion inverse = Quaternion.Conjugate(transform.Orientation);
			Vector3 o = Quaternion.Transform(ray.Position - transform.Position, inverse);
			Vector3 d = Quaternion.Transform(ray.Direction, inverse);
			if (d.LengthSquared() == 0f) {
				return false;
			}
			if (Contains(o)) {
				hit.T = 0;
				hit.Location = ray.Position;
				hit.Normal = -Vector3.Normalize(ray.Direction);
				return true;
			}
			float t;
			Vector3 normal;
			if (!LocalRayTest(o, d, maximumT, out t, out normal)) {
				return false;
			}
			hit.T = t;
			hit.Location = ray.Position + ray.Direction * t;
			hit.Normal = Vector3.Normalize(Quaternion.Transform(normal, transform.Orientation));
			return true;
		}

		/// <summary>Entry t of o + t d into the sphere at center; false if missed or entered before t = 0.</summary>
		internal static bool SphereEntry(Vector3 o, Vector3 d, Vector3 center, float radius, out float t) {
			Vector3 m = o - center;
			float a = Vector3.Dot(d, d);
			float b = Vector3.Dot(m, d);
			float c = Vector3.Dot(m, m) - radius * radius;
			t = 0;
			float discriminant = b * b - a * c;
			if (a == 0f || discriminant < 0f) {
				return false;
			}
			t = (-b - (float)Math.Sqrt(discriminant)) / a;
			return t >= 0f;
		}

		/// <summary>Entry t into the infinite Y-axis cylinder of radius, or false if parallel, missed or behind.</summary>
		internal static bool CylinderSideEntry(Vector3 o, Vector3 d, float radius, out float t) {
			float a = d.X * d.X + d.Z * d.Z;
			float b = o.X * d.X + o.Z * d.Z;
			float c = o.X * o.X + o.Z * o.Z - radius * radius;
			t = 0;
			float discriminant = b * b - a * c;
			if (a < 1e-12f || discriminant < 0f) {
				return false;
			}
			t = (-b - (float)Math.Sqrt(discriminant)) / a;
			return t >= 0f;
		}
	}

	public class BoxShape : ConvexShape {
		/// <summary>Full size along local X.</summary>
		public float Width { get; set; }
		/// <summary>Full size along local Y.</summary>
		public float Height { get; set; }
		/// <summary>Full size along local Z.</summary>
		public float Length { get; set; }

		public BoxShape(float width, float height, float length) {
			Width = width;
			Height = height;
			Length = length;
		}

		/// <summary>
		/// Not in BEPU (the repository's modified BEPU had it; PhyBepu calls it after setting the
		/// collidable's WorldTransform). This stand-in needs no precomputed hull: ray tests read
		/// the collidable's current transform, so this does nothing. (What the original's bool
		/// meant is unknown; PhyBepu passes true.)
		/// </summary>
		public void InitBoxHull(RigidTransform worldTransform, bool flag) {
		}

		internal override bool Contains(Vector3 p) {
			return Math.Abs(p.X) <= Width * 0.5f && Math.Abs(p.Y) <= Height * 0.5f && Math.Abs(p.Z) <= Length * 0.5f;
		}

		internal override bool LocalRayTest(Vector3 o, Vector3 d, float maximumT, out float t, out Vector3 normal) {
			float[] origin = { o.X, o.Y, o.Z };
			float[] direction = { d.X, d.Y, d.Z };
			float[] half = { Width * 0.5f, Height * 0.5f, Length * 0.5f };
			float enter = float.NegativeInfinity;
			float exit = float.PositiveInfinity;
			int axis = -1;
			float sign = 0;
			normal = new Vector3();
			t = 0;
			for (int i = 0; i < 3; i++) {
				if (direction[i] == 0f) {
					if (origin[i] < -half[i] || origin[i] > half[i]) {
						return false;
					}
					continue;
				}
				float near = (-half[i] - origin[i]) / direction[i];
				float far = (half[i] - origin[i]) / direction[i];
				float faceSign = -1f;
				if (near > far) {
					float swap = near;
					near = far;
					far = swap;
					faceSign = 1f;
				}
				if (near > enter) {
					enter = near;
					axis = i;
					sign = faceSign;
				}
				if (far < exit) {
					exit = far;
				}
			}
			if (axis < 0 || enter > exit || enter < 0f || enter > maximumT) {
				return false;
			}
			t = enter;
			normal = new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);
			return true;
		}
	}

	public class SphereShape : ConvexShape {
		public float Radius { get; set; }

		public SphereShape(float radius) {
			Radius = radius;
		}

		internal override bool Contains(Vector3 p) {
			return p.LengthSquared() <= Radius * Radius;
		}

		internal override bool LocalRayTest(Vector3 o, Vector3 d, float maximumT, out float t, out Vector3 normal) {
			normal = new Vector3();
			if (!SphereEntry(o, d, new Vector3(), Radius, out t) || t > maximumT) {
				return false;
			}
			normal = Vector3.Normalize(o + d * t);
			return true;
		}
	}

	/// <summary>Segment of Length along local Y (centres of the end caps), swept by Radius; total height Length + 2 Radius.</summary>
	public class CapsuleShape : ConvexShape {
		public float Length { get; set; }
		public float Radius { get; set; }

		public CapsuleShape(float length, float radius) {
			Length = length;
			Radius = radius;
		}

		internal override bool Contains(Vector3 p) {
			float half = Length * 0.5f;
			float y = Math.Max(-half, Math.Min(half, p.Y));
			return (p - new Vector3(0, y, 0)).LengthSquared() <= Radius * Radius;
		}

		internal override bool LocalRayTest(Vector3 o, Vector3 d, float maximumT, out float t, out Vector3 normal) {
			// The capsule is the union of a side tube and two end spheres; the first entry into
			// the union is the earliest entry into any of them.
			float half = Length * 0.5f;
			t = float.MaxValue;
			normal = new Vector3();
			float candidate;
			if (CylinderSideEntry(o, d, Radius, out candidate)) {
				Vector3 p = o + d * candidate;
				if (p.Y >= -half && p.Y <= half && candidate < t) {
					t = candidate;
					normal = Vector3.Normalize(new Vector3(p.X, 0, p.Z));
				}
			}
			for (int end = -1; end <= 1; end += 2) {
				Vector3 center = new Vector3(0, end * half, 0);
				if (SphereEntry(o, d, center, Radius, out candidate) && candidate < t) {
					t = candidate;
					normal = Vector3.Normalize(o + d * candidate - center);
				}
			}
			return t <= maximumT;
		}
	}

	/// <summary>Height along local Y, centred on the origin.</summary>
	public class CylinderShape : ConvexShape {
		public float Height { get; set; }
		public float Radius { get; set; }

		internal override bool Contains(Vector3 p) {
			return Math.Abs(p.Y) <= Height * 0.5f && p.X * p.X + p.Z * p.Z <= Radius * Radius;
		}

		internal override bool LocalRayTest(Vector3 o, Vector3 d, float maximumT, out float t, out Vector3 normal) {
			float half = Height * 0.5f;
			t = float.MaxValue;
			normal = new Vector3();
			float candidate;
			if (CylinderSideEntry(o, d, Radius, out candidate)) {
				Vector3 p = o + d * candidate;
				if (p.Y >= -half && p.Y <= half) {
					t = candidate;
					normal = Vector3.Normalize(new Vector3(p.X, 0, p.Z));
				}
			}
			if (d.Y != 0f) {
				for (int end = -1; end <= 1; end += 2) {
					candidate = (end * half - o.Y) / d.Y;
					if (candidate < 0f || candidate >= t) {
						continue;
					}
					Vector3 p = o + d * candidate;
					if (p.X * p.X + p.Z * p.Z <= Radius * Radius) {
						t = candidate;
						normal = new Vector3(0, end, 0);
					}
				}
			}
			return t <= maximumT;
		}
	}
}
