/*
 * Component naming an awarded client, with an end time marked DontPack.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct AwardedClient : IComponent
	{
		public ulong client;
		[DontPack]
		public int endTime;
	}
}
