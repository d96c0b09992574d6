/*
 * Holds a team's score and its best man score.
 */
using ES;

namespace Common.Game {

	public struct TeamScore : IComponent {

		public int score;
		public int bestManScore;

	}

}
