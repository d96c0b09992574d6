/*
 * Holds the killer client, enemy team and mask, and a 24-bit end time.
 */
using ES;

namespace Common.Game {

	public struct KilledEnemy : IComponent {

		public ulong killerClient;
		public ulong enemyTeam;
		public int enemyMask;
		[Size(bits: 24)] public int endTime;

	}

}
