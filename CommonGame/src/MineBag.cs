/*
 * Stores a mine amount; the Require attribute ties it to avatar.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("avatar")]
	public struct MineBag : IComponent {

		public int amount;

	}

}
