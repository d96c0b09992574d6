/*
 * Match statistics for one client: playing and aim time, counters for kills, deaths, shots, hits
 * and many kinds of kill or death, damage and regeneration totals, and walked, run and flown
 * distances.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct ClientScore : IComponent
	{
		[Size(24)]
		public int playingTime;
		public int score;
		public int kills;
		public int deaths;
		public int rescues;
		public int assists;
		public int zombieKills;
		public int shots;
		public int hits;
		public int headshots;
		[Size(24)]
		public int aimTime;
		public int crouchTime;
		public int jumpCount;
		public int backStabs;
		public int crouchKills;
		public int aimKills;
		public int qteKills;
		public int qteDeaths;
		public int hipShots;
		public int regeneration;
		public int damage;
        /// <summary>
        /// Distances are floats, unlike the integer counters above.
        /// </summary>
        public float walkDistance;
        public float runDistance;
        public float flyDistance;

	    public int killedEnemyTeam;
	    public int rescuedTeam;
	}
}
