/*
 * Holds a 24-bit next tick time for regeneration and a paused flag.
 */
using ES;

namespace Common.Game {

	public struct Regeneration : IComponent {

		[Size(bits: 24)] public int nextTick;
		public bool paused;

	}

}
