/*
 * Holds the team score to win and the personal and team rewards for avatars and for zombies.
 */
using ES;

namespace Common.Game {

	public struct ScoringSettings : IComponent {

		public int teamScoreToWin;
		public int personalRewardForAvatar;
		public int teamRewardForAvatar;
		public int personalRewardForZombie;
		public int teamRewardForZombie;

	}

}
