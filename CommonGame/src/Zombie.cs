/*
 * Holds a zombie's state, one of thirteen from Spawn to Reset, a 24-bit time, its desc id and
 * spawn type.
 */
using ES;

namespace Common.Game {

	public struct Zombie : IComponent {

		public State state;
		[Size(bits: 24)] public int time;
		public ulong desc;
		public ZombieSpawnPoint.SpawnType spawnType;

		public enum State {

			Spawn,
			Idle,
			Stand,
			TurnLeft,
			TurnRight,
			Walk,
			Up,
			Fall,
			Silly,
			QteStart,
			QteWon,
			Eating,
			Reset

		}

	}

}
