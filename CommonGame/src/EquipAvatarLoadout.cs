/*
 * Component carrying a single avatar reference.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct EquipAvatarLoadout : IComponent
	{
		[Refer("avatar")]
		public ulong avatar;
	}
}
