/*
 * Holds the avatar id for a client's respawn.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("client")]
	public struct RespawnAvatar : IComponent {

		public ulong avatarID;

	}

}
