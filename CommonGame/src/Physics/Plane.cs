/*
 * Holds a plane as a normal vector and a float distance.
 */
using BEPUutilities;

namespace Common.Game.Physics {

	public struct Plane {

		public Vector3 normal;
		public float dist;

	}

} // Common.Game.Physics
