/*
 * Holds owner and target ids and whether the target is visible.
 */
using ES;

namespace Common.Game {

	public struct VisibleRaycast : IComponent {

		public ulong owner;
		public ulong target;
		public bool visible;

	}

}
