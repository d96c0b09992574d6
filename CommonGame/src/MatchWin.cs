/*
 * Holds a reward value for a match win.
 */
using ES;

namespace Common.Game {

	public struct MatchWin : IComponent {

		public int reward;

	}

}
