/*
 * Describes a zombie: height, walk and charge speeds, max hp, waypoint radius, idle, spawn and eat
 * times, and maximum follow path.
 */
using ES;

namespace Common.Game {

	public struct ZombieDesc : IComponent {

		public float height;
		public float walkSpeed;
		public float chargeSpeed;
		public int maxHp;
		public float waypointRadius;
		public float idleTime;
		public float spawnTime;
		public float eatTime;
		public float maxFollowPath;

	}

}
