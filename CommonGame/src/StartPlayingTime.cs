/*
 * Holds a start playing time; the Require attribute ties it to client.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("client")]
	public struct StartPlayingTime : IComponent {

		public int time;

	}

}
