/*
 * Holds the suicider id; the Require attribute ties it to inputAction.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("inputAction")]
	public struct Suicide : IComponent {

		public ulong suicider;

	}

}
