/*
 * Component holding a single kill counter.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct CommonKillCount : IComponent
	{
		public int kills;
	}
}
