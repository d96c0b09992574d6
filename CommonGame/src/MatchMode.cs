/*
 * Lists the match modes Warmup, Frozen, Gameplay, Closing and Finished, valued 0 to 4.
 */
namespace Common.Game {

	public enum MatchMode {

		Warmup,
		Frozen,
		Gameplay,
		Closing,
		Finished

	}

}
