/*
 * Requests a zombie at a position and direction with a spawn type, plus desc, movDesc, locatorDesc
 * and qteDesc ids.
 */
using ES;
using BEPUutilities;

namespace Common.Game {

	public struct SpawnZombie : IComponent {

		public Vector3 position;
		public Vector3 direction;
		public ZombieSpawnPoint.SpawnType spawnType;
		public ulong desc;
		public ulong movDesc;
		public ulong locatorDesc;
		public ulong qteDesc;

	}

}
