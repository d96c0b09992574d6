/*
 * Holds a single deterioration amount as an int.
 */
using ES;

namespace Common.Game {

	public struct PossessionDeterioration : IComponent {

		public int deterioration;

	}

}
