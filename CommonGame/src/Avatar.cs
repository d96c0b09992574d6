/*
 * Component linking an avatar to its client, team and spawn time.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct Avatar : IComponent
	{
		[Refer("client")]
		public ulong client;
		public ulong team;
		[Size(24)]
		public int spawnTime;
	}
}
