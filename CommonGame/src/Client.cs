/*
 * Component tying a client to its user and team, with a DontPack mask.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct Client : IComponent
	{
		public ulong user;
		[Size(3)]
		public ulong team;

		[DontPack]
		public int mask;
	}
}
