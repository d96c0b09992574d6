/*
 * Links a beacon, marked DontPack, to two avatar references named pry and naked.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct Detected : IComponent
	{
		[DontPack, Refer("beacon")]
		public ulong beacon;
		[Refer("avatar")]
		public ulong pry;
		[Refer("avatar")]
		public ulong naked;
	}
}
