/*
 * Holds a text string for a label component.
 */
using ES;

namespace Common.Game.Physics {

	public struct Label : IComponent {

		public string text;

	}

} // Common.Game.Physics
