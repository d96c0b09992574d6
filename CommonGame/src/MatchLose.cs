/*
 * Holds a reward value for a match loss.
 */
using ES;

namespace Common.Game {

	public struct MatchLose : IComponent {

		public int reward;

	}

}
