/*
 * Holds a weapon's owner avatar, next shot moment, a 7-bit shot number within the burst (0 to
 * 127), a 24-bit next burst time and a burst flag.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("equippedItem")]
	public struct Weapon : IComponent {

		[Refer("avatar")] public ulong owner;
		public float nextShotMoment;
		[Size(bits: 7)] public uint nextShotNumberInFireBurst;
		[Size(bits: 24)] public int timeOfNextBurst;
		public bool isBurst;

	}

}
