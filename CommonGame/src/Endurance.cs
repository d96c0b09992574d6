/*
 * Component holding one interpolated endurance value.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct Endurance : IComponent
	{
		[Interpolate]
		public float endurance;
	}
}
