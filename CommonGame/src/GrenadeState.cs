/*
 * Tracks an avatar's grenade cycle through ReadyToThrow, Swing and CoolingDown, with the item id
 * and two 24-bit times.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("avatar")]
	public struct GrenadeState : IComponent {

		public State state;
		public ulong itemId;
		[Size(bits: 24)] public int explosionTime;
		[Size(bits: 24)] public int countDownTime;

		public enum State {

			ReadyToThrow,
			Swing,
			CoolingDown

		}

	}

}
