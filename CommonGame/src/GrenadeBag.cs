/*
 * Stores a grenade amount; the Require attribute ties it to avatar.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("avatar")]
	public struct GrenadeBag : IComponent {

		public int amount;

	}

}
