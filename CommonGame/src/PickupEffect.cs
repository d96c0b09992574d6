/*
 * Records a pickup: the picking avatar, drop type, an 8-bit amount (0 to 255) and a DontPack
 * disappear time.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	public struct PickupEffect : IComponent {

		[Refer("avatar")] public ulong pickuper;
		public DropType type;
		[Size(bits: 8)] public uint amount;
		[DontPack] public int dissapearTime;

	}

}
