// Stand-in for BEPUutilities (BEPUphysics v1), written for this repository from what its callers use.
//
// Conventions:
// - a * b and Multiply(a, b) are the Hamilton product: the result rotates by b first, then by a.
// - Concatenate(a, b) rotates by a first, then by b (it equals b * a).
// - Members BEPU lacks (Forward, FromEuler, ToEuler, LookRotation, LookRotationZeroY) follow the
//   game's Unity-style frame, since its quaternions are copied component for component to and from
//   UnityEngine.Quaternion: the look direction is local +Z (Vector3.Backward here), Euler angles are
//   in degrees, applied Z, then X, then Y (yaw about Y, pitch about X with positive pitch looking
//   down, roll about Z), and ToEuler returns angles in [0, 360).
using System;

namespace BEPUutilities {
	public struct Quaternion : IEquatable<Quaternion> {
		public float X;
		public float Y;
		public float Z;
		public float W;

		public Quaternion(float x, float y, float z, float w) {
			X = x;
			Y = y;
			Z = z;
			W = w;
		}

		public static Quaternion Identity { get { return new Quaternion(0, 0, 0, 1); } }

		public static void Multiply(ref Quaternion a, ref Quaternion b, out Quaternion result) {
			result = new Quaternion(
				a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
				a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
				a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
				a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
		}

		public static Quaternion operator *(Quaternion a, Quaternion b) {
			Quaternion result;
			Multiply(ref a, ref b, out result);
			return result;
		}

		/// <summary>Rotation by a followed by rotation by b.</summary>
		public static Quaternion Concatenate(Quaternion a, Quaternion b) {
			Quaternion result;
			Multiply(ref b, ref a, out result);
			return result;
		}

		public static Quaternion Conjugate(Quaternion q) { return new Quaternion(-q.X, -q.Y, -q.Z, q.W); }

		public static void Transform(ref Vector3 v, ref Quaternion q, out Vector3 result) {
			// v' = v + 2w (q x v) + 2 q x (q x v), with q the vector part.
			float tx = 2f * (q.Y * v.Z - q.Z * v.Y);
			float ty = 2f * (q.Z * v.X - q.X * v.Z);
			float tz = 2f * (q.X * v.Y - q.Y * v.X);
			result = new Vector3(
				v.X + q.W * tx + (q.Y * tz - q.Z * ty),
				v.Y + q.W * ty + (q.Z * tx - q.X * tz),
				v.Z + q.W * tz + (q.X * ty - q.Y * tx));
		}

		public static Vector3 Transform(Vector3 v, Quaternion q) {
			Vector3 result;
			Transform(ref v, ref q, out result);
			return result;
		}

		/// <summary>Shortest-path spherical interpolation; amount 0 gives a, 1 gives b.</summary>
		public static Quaternion Slerp(Quaternion a, Quaternion b, float amount) {
			double cos = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
			float sign = 1f;
			if (cos < 0) {
				cos = -cos;
				sign = -1f;
			}
			double wa, wb;
			if (cos > 0.9999) {
				wa = 1 - amount;
				wb = amount;
			} else {
				double angle = Math.Acos(cos);
				double inverseSin = 1 / Math.Sin(angle);
				wa = Math.Sin((1 - amount) * angle) * inverseSin;
				wb = Math.Sin(amount * angle) * inverseSin;
			}
			wb *= sign;
			var result = new Quaternion(
				(float)(wa * a.X + wb * b.X),
				(float)(wa * a.Y + wb * b.Y),
				(float)(wa * a.Z + wb * b.Z),
				(float)(wa * a.W + wb * b.W));
			return Normalized(result);
		}

		/// <summary>Radians: roll about Z first, then pitch about X, then yaw about Y.</summary>
		public static Quaternion CreateFromYawPitchRoll(float yaw, float pitch, float roll) {
			double sy = Math.Sin(yaw * 0.5), cy = Math.Cos(yaw * 0.5);
			double sp = Math.Sin(pitch * 0.5), cp = Math.Cos(pitch * 0.5);
			double sr = Math.Sin(roll * 0.5), cr = Math.Cos(roll * 0.5);
			return new Quaternion(
				(float)(cy * sp * cr + sy * cp * sr),
				(float)(sy * cp * cr - cy * sp * sr),
				(float)(cy * cp * sr - sy * sp * cr),
				(float)(cy * cp * cr + sy * sp * sr));
		}

		/// <summary>Not in BEPU: the rotated look direction, local +Z (Vector3.Backward).</summary>
		public Vector3 Forward() {
			Vector3 forward = new Vector3(0, 0, 1);
			Vector3 result;
			Transform(ref forward, ref this, out result);
			return result;
		}

		/// <summary>Not in BEPU: euler.X pitch, euler.Y yaw, euler.Z roll, in degrees (Unity's Quaternion.Euler).</summary>
		public static Quaternion FromEuler(Vector3 euler) {
			const float toRadians = (float)(Math.PI / 180.0);
			return CreateFromYawPitchRoll(euler.Y * toRadians, euler.X * toRadians, euler.Z * toRadians);
		}

		/// <summary>Not in BEPU: inverse of FromEuler, each angle in degrees in [0, 360).</summary>
		public Vector3 ToEuler() {
			Quaternion q = Normalized(this);
			double r02 = 2.0 * (q.X * q.Z + q.W * q.Y);
			double r12 = 2.0 * (q.Y * q.Z - q.W * q.X);
			double r22 = 1.0 - 2.0 * (q.X * q.X + q.Y * q.Y);
			double r10 = 2.0 * (q.X * q.Y + q.W * q.Z);
			double r11 = 1.0 - 2.0 * (q.X * q.X + q.Z * q.Z);
			double r00 = 1.0 - 2.0 * (q.Y * q.Y + q.Z * q.Z);
			double r20 = 2.0 * (q.X * q.Z - q.W * q.Y);
			double pitch, yaw, roll;
			if (Math.Abs(r12) < 0.999999) {
				pitch = Math.Asin(-r12);
				yaw = Math.Atan2(r02, r22);
				roll = Math.Atan2(r10, r11);
			} else {
				// Looking straight up or down: yaw and roll share one axis, put it all in yaw.
				pitch = r12 < 0 ? Math.PI / 2 : -Math.PI / 2;
				yaw = Math.Atan2(-r20, r00);
				roll = 0;
			}
			return new Vector3(ToDegrees360(pitch), ToDegrees360(yaw), ToDegrees360(roll));
		}

		/// <summary>Not in BEPU: rotation taking local +Z to forward and local +Y towards up (Unity's LookRotation).</summary>
		public static Quaternion LookRotation(Vector3 forward, Vector3 up) {
			Vector3 z = Vector3.Normalize(forward);
			if (z.LengthSquared() == 0f) {
				return Identity;
			}
			Vector3 x = Vector3.Cross(up, z);
			if (x.LengthSquared() < 1e-12f) {
				// up is parallel to forward: any perpendicular right axis will do.
				x = Vector3.Cross(Math.Abs(z.X) < 0.9f ? new Vector3(1, 0, 0) : new Vector3(0, 0, 1), z);
			}
			x.Normalize();
			Vector3 y = Vector3.Cross(z, x);
			return FromBasis(x, y, z);
		}

		/// <summary>Not in BEPU: LookRotation of direction with its Y zeroed, up = Vector3.Up; Identity if that is zero.</summary>
		public static Quaternion LookRotationZeroY(Vector3 direction) {
			direction.Y = 0;
			return LookRotation(direction, Vector3.Up);
		}

		/// <summary>Rotation taking the unit axes to the orthonormal vectors x, y, z.</summary>
		internal static Quaternion FromBasis(Vector3 x, Vector3 y, Vector3 z) {
			// Column-vector matrix with columns x, y, z.
			double m00 = x.X, m01 = y.X, m02 = z.X;
			double m10 = x.Y, m11 = y.Y, m12 = z.Y;
			double m20 = x.Z, m21 = y.Z, m22 = z.Z;
			double trace = m00 + m11 + m22;
			double qx, qy, qz, qw;
			if (trace > 0) {
				double s = Math.Sqrt(trace + 1.0) * 2;
				qw = 0.25 * s;
				qx = (m21 - m12) / s;
				qy = (m02 - m20) / s;
				qz = (m10 - m01) / s;
			} else if (m00 > m11 && m00 > m22) {
				double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2;
				qw = (m21 - m12) / s;
				qx = 0.25 * s;
				qy = (m01 + m10) / s;
				qz = (m02 + m20) / s;
			} else if (m11 > m22) {
				double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2;
				qw = (m02 - m20) / s;
				qx = (m01 + m10) / s;
				qy = 0.25 * s;
				qz = (m12 + m21) / s;
			} else {
				double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2;
				qw = (m10 - m01) / s;
				qx = (m02 + m20) / s;
				qy = (m12 + m21) / s;
				qz = 0.25 * s;
			}
			return Normalized(new Quaternion((float)qx, (float)qy, (float)qz, (float)qw));
		}

		static Quaternion Normalized(Quaternion q) {
			double length = Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
			if (length == 0) {
				return Identity;
			}
			float inverse = (float)(1 / length);
			return new Quaternion(q.X * inverse, q.Y * inverse, q.Z * inverse, q.W * inverse);
		}

		static float ToDegrees360(double radians) {
			double degrees = radians * (180.0 / Math.PI);
			degrees %= 360.0;
			if (degrees < 0) {
				degrees += 360.0;
			}
			float result = (float)degrees;
			return result >= 360f ? 0f : result;
		}

		public static bool operator ==(Quaternion a, Quaternion b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }
		public static bool operator !=(Quaternion a, Quaternion b) { return !(a == b); }
		public bool Equals(Quaternion other) { return this == other; }
		public override bool Equals(object obj) { return obj is Quaternion q && this == q; }
		public override int GetHashCode() { return HashCode.Combine(X, Y, Z, W); }
		public override string ToString() { return "{" + X + ", " + Y + ", " + Z + ", " + W + "}"; }
	}
}
