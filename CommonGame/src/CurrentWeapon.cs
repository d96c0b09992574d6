/*
 * Avatar component referring to its current weapon.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("avatar")]
	public struct CurrentWeapon : IComponent
	{
		[Refer("weapon")]
		public ulong weapon;
	}
}
