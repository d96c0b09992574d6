// Stand-in for BEPUutilities (BEPUphysics v1), written for this repository from what its callers use.

namespace BEPUutilities {
	/// <summary>Rotation by Orientation followed by translation by Position.</summary>
	public struct RigidTransform {
		public Vector3 Position;
		public Quaternion Orientation;

		public RigidTransform(Vector3 position, Quaternion orientation) {
			Position = position;
			Orientation = orientation;
		}
	}
}
