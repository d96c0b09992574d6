/*
 * Component with one interpolated normalized time, declared to require avatar.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("avatar")]
	public struct Aiming : IComponent
	{
		[Size(0, 7, 9), Interpolate]
		public float normalizedTime;
	}
}
