/*
 * Holds an avatar marker's end time, marked DontPack.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("avatar")]
	public struct Marker : IComponent {

		[DontPack] public int endTime;

	}

}
