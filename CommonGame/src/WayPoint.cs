/*
 * Holds a single way point position.
 */
using ES;
using BEPUutilities;

namespace Common.Game {

	public struct WayPoint : IComponent {

		public Vector3 position;

	}

}
