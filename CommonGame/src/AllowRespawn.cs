/*
 * Component required alongside client, holding the afterTime and autoRespawnTime respawn values.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("client")]
	public struct AllowRespawn : IComponent
	{
		[Size(24)]
		public int afterTime;
		[Size(24)]
		public int autoRespawnTime;
	}
}
