/*
 * Equipped-item component adding a reference to a user possession.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("equippedItem")]
	public struct EquippedPossesion : IComponent
	{
		[Refer("users", "possession")]
		public ulong possession;
	}
}
