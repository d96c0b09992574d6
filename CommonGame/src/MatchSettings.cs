/*
 * Holds the mimimumAvatarsToStart count and the match, freeze and closing durations, each hinted
 * as seconds.
 */
using ES;

namespace Common.Game {

	public struct MatchSettings : IComponent {

		public int mimimumAvatarsToStart;

		[Hint("seconds")] public float matchDuration;
		[Hint("seconds")] public float freezeDuration;
		[Hint("seconds")] public float closingDuration;

	}

}
