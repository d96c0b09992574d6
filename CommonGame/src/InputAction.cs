/*
 * Links an input action to a character id with a 24-bit observe time.
 */
using ES;

namespace Common.Game {

	public struct InputAction : IComponent {

		public ulong character;
		[Size(bits: 24)] public int observeTime;

	}

}
