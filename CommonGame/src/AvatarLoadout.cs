/*
 * Avatar component holding a loadout id marked as referring to users/loadout.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("avatar")]
	public struct AvatarLoadout : IComponent
	{
		[Refer("users", "loadout")]
		public ulong loadout;
	}
}
