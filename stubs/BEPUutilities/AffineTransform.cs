// Stand-in for BEPUutilities (BEPUphysics v1), written for this repository from what its callers use.

namespace BEPUutilities {
	/// <summary>A point maps to point * LinearTransform + Translation.</summary>
	public struct AffineTransform {
		public Matrix3x3 LinearTransform;
		public Vector3 Translation;

		/// <summary>Scales first, then rotates, then translates.</summary>
		public AffineTransform(Vector3 scaling, Quaternion orientation, Vector3 translation) {
			Matrix3x3 rotation = Matrix3x3.CreateFromQuaternion(orientation);
			// Scaling row i of the rotation scales axis i before it is rotated.
			rotation.M11 *= scaling.X; rotation.M12 *= scaling.X; rotation.M13 *= scaling.X;
			rotation.M21 *= scaling.Y; rotation.M22 *= scaling.Y; rotation.M23 *= scaling.Y;
			rotation.M31 *= scaling.Z; rotation.M32 *= scaling.Z; rotation.M33 *= scaling.Z;
			LinearTransform = rotation;
			Translation = translation;
		}

		public static void Transform(ref Vector3 position, ref AffineTransform transform, out Vector3 result) {
			Vector3 linear;
			Matrix3x3.Transform(ref position, ref transform.LinearTransform, out linear);
			result = linear + transform.Translation;
		}

		public static void Invert(ref AffineTransform transform, out AffineTransform inverse) {
			Matrix3x3 linear = Matrix3x3.Invert(ref transform.LinearTransform);
			Vector3 translation;
			Matrix3x3.Transform(ref transform.Translation, ref linear, out translation);
			inverse = new AffineTransform { LinearTransform = linear, Translation = -translation };
		}
	}
}
