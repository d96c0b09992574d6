/*
 * Component holding a single death counter.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct DeathCount : IComponent
	{
		public int deaths;
	}
}
