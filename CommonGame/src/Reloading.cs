/*
 * Tracks a weapon's reload state with 24-bit end and count times and a cycle counter sized to 4
 * bits (16 distinct values); the Require attribute ties it to weapon.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("weapon")]
	public struct Reloading : IComponent {

		public State state;
		[Size(bits: 24)] public int endTime;
		[Size(bits: 24)] public int countTime;
		[Size(bits: 4)] public int cycle;

		public enum State {

			Inactive,
			Canceled,
			Default,
			Full,
			Begin,
			Cycle,
			End,
			Fire

		}

	}

}
