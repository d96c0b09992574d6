/*
 * Stores a client's last head shot time in 24 bits.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("client")]
	public struct LastHeadShotTime : IComponent {

		[Size(bits: 24)] public int time;

	}

}
