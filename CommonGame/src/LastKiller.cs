/*
 * Stores, for a client, a reference to the client recorded as its killer.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("client")]
	public struct LastKiller : IComponent {

		[Refer("client")] public ulong killer;

	}

}
