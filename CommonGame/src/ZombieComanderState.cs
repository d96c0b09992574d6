/*
 * Holds a zombie commander's 24-bit spawn time.
 */
using ES;

namespace Common.Game {

	public struct ZombieComanderState : IComponent {

		[Size(bits: 24)] public int spawnTime;
	}

}
