// Stand-in for BEPUutilities (BEPUphysics v1), written for this repository from what its callers use.

namespace BEPUutilities {
	public struct Ray {
		public Vector3 Position;
		public Vector3 Direction;

		public Ray(Vector3 position, Vector3 direction) {
			Position = position;
			Direction = direction;
		}
	}

	/// <summary>Location = ray position + T * ray direction; Normal is the unit surface normal.</summary>
	public struct RayHit {
		public Vector3 Location;
		public Vector3 Normal;
		public float T;
	}
}
