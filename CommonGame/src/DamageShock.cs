/*
 * Component describing a shock on an avatar: its start and end times and one scalar amount.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct DamageShock : IComponent
	{
		[Refer("avatar")]
		public ulong avatar;
		[Size(24)]
		public int startTime;
		[Size(24)]
		public int endTime;
		[Size(1,4,6)] // resolution 1 million, about 8 mNewton
		public float amount;
	}
}
