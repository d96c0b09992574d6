/*
 * Component tying an entity that has a transformation to a rigid body id.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("transformation")]
	public struct Body : IComponent
	{
		public ulong rigidBody;
	}
}
