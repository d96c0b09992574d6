/*
 * Avatar component holding a single beacon bag amount.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("avatar")]
	public struct BeaconBag : IComponent
	{
		public int amount;
	}
}
