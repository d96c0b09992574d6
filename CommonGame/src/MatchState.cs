/*
 * Holds the current match mode and a 24-bit mode switch time.
 */
using ES;

namespace Common.Game {

	public struct MatchState : IComponent {

		public MatchMode matchMode;
		[Size(bits: 24)] public int matchModeSwitchTime;

	}

}
