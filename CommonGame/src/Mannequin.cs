/*
 * Holds the mannequin desc id of a mannequin.
 */
using ES;

namespace Common.Game {

	public struct Mannequin : IComponent {

		public ulong mannequinDesc;

	}

}
