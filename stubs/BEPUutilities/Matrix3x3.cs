// Stand-in for BEPUutilities (BEPUphysics v1), written for this repository from what its callers use.
// Row-vector convention: a vector transforms as v * M.

namespace BEPUutilities {
	public struct Matrix3x3 {
		public float M11, M12, M13;
		public float M21, M22, M23;
		public float M31, M32, M33;

		/// <summary>Copies into the upper-left 3x3 of a 4x4 matrix; M44 is 1, the rest 0.</summary>
		public static void ToMatrix4X4(ref Matrix3x3 m, out Matrix result) {
			result = new Matrix(
				m.M11, m.M12, m.M13, 0,
				m.M21, m.M22, m.M23, 0,
				m.M31, m.M32, m.M33, 0,
				0, 0, 0, 1);
		}

		internal static void Transform(ref Vector3 v, ref Matrix3x3 m, out Vector3 result) {
			result = new Vector3(
				v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31,
				v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32,
				v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33);
		}

		internal static Matrix3x3 CreateFromQuaternion(Quaternion q) {
			float xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z;
			float xy = q.X * q.Y, xz = q.X * q.Z, yz = q.Y * q.Z;
			float wx = q.W * q.X, wy = q.W * q.Y, wz = q.W * q.Z;
			// Row i is the image of unit axis i.
			return new Matrix3x3 {
				M11 = 1 - 2 * (yy + zz), M12 = 2 * (xy + wz), M13 = 2 * (xz - wy),
				M21 = 2 * (xy - wz), M22 = 1 - 2 * (xx + zz), M23 = 2 * (yz + wx),
				M31 = 2 * (xz + wy), M32 = 2 * (yz - wx), M33 = 1 - 2 * (xx + yy)
			};
		}

		/// <summary>Inverse by cofactors; a singular matrix gives all zeros.</summary>
		internal static Matrix3x3 Invert(ref Matrix3x3 m) {
			float c11 = m.M22 * m.M33 - m.M23 * m.M32;
			float c12 = m.M23 * m.M31 - m.M21 * m.M33;
			float c13 = m.M21 * m.M32 - m.M22 * m.M31;
			float det = m.M11 * c11 + m.M12 * c12 + m.M13 * c13;
			if (det == 0f) {
				return new Matrix3x3();
			}
			float inv = 1f / det;
			return new Matrix3x3 {
				M11 = c11 * inv,
				M12 = (m.M13 * m.M32 - m.M12 * m.M33) * inv,
				M13 = (m.M12 * m.M23 - m.M13 * m.M22) * inv,
				M21 = c12 * inv,
				M22 = (m.M11 * m.M33 - m.M13 * m.M31) * inv,
				M23 = (m.M13 * m.M21 - m.M11 * m.M23) * inv,
				M31 = c13 * inv,
				M32 = (m.M12 * m.M31 - m.M11 * m.M32) * inv,
				M33 = (m.M11 * m.M22 - m.M12 * m.M21) * inv
			};
		}
	}
}
