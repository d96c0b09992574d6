/*
 * Holds a single 24-bit time for a target.
 */
using ES;

namespace Common.Game {

	public struct Target : IComponent {

		[Size(bits: 24)] public int time;

	}

}
