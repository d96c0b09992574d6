/*
 * Holds a kick message time; the Require attribute ties it to client.
 */
using ES;
using ES.Constraints;

namespace Common.Game {
	
	[Require("client")]
	public struct KickMessage : IComponent {

		public int time;

	}

}
