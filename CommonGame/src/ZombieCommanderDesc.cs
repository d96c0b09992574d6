/*
 * Holds maxZombieAmount and minSpawTimeout as ints.
 */
using ES;

namespace Common.Game {

	public struct ZombieCommanderDesc : IComponent {

		public int maxZombieAmount;
		public int minSpawTimeout;
 
	}

}
