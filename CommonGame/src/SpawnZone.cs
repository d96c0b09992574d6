/*
 * Holds a spawn zone's position, radius, 24-bit capture and death times, team id and occupied
 * flag.
 */
using ES;
using BEPUutilities;

namespace Common.Game {

	public struct SpawnZone : IComponent {

		public Vector3 position;
		public float radius;
		[Size(bits: 24)] public int captureTime;
		[Size(bits: 24)] public int deathTime;
		public ulong team;
		public bool occupied;

	}

}
