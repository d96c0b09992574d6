/*
 * Holds the two 64-bit state words s0 and s1.
 */
using ES;

namespace Common.Game {

	public struct RNGState : IComponent {

		public ulong s0;
		public ulong s1;

	}

}
