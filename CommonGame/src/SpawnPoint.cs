/*
 * Holds a spawn point's spawn zone reference, position, rotation and occupied flag.
 */
using ES;
using ES.Constraints;
using BEPUutilities;

namespace Common.Game {

	public struct SpawnPoint : IComponent {

		[Refer("spawnZone")] public ulong spawnZone;
		public Vector3 position;
		public Quaternion rotation;
		public bool occupied;

	}

}
