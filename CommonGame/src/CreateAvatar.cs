/*
 * Client component carrying position, rotation, team and id for an avatar to create.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("client")]
	public struct CreateAvatar : IComponent
	{
		public Vector3 position;
		public Quaternion rotation;
		public ulong team;
		public ulong avatarID;
	}
}
