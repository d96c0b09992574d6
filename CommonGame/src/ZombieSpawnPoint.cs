/*
 * Holds a zombie spawn point's type (UnderGround or UnderCar), position, rotation and occupied
 * flag.
 */
using ES;
using BEPUutilities;

namespace Common.Game {

	public struct ZombieSpawnPoint : IComponent {

		public SpawnType type;
		public Vector3 position;
		public Quaternion rotation;
		public bool occupied;

		public enum SpawnType {

			UnderGround,
			UnderCar

		}

	}

}
