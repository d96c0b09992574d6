/*
 * Component holding one interpolated linear velocity vector.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct BodyVelocity : IComponent
	{
		[Interpolate, Size(1,4,6)]
		public Vector3 linearVelocity;
	}
}
