/*
 * Component pairing a weapon item reference with a weapon entity and a level.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct ForgeMegaCardWeapon : IComponent
	{
		[Refer("items", "weapon")]
		public ulong item;
		[Refer("weapon")]
		public ulong weapon;
		public int level;
	}
}
