/*
 * Holds one float value of a mega card parameter.
 */
using ES;

namespace Common.Game {

	public struct MegaCardParameter : IComponent {

		public float value;

	}

}
