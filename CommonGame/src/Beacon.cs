/*
 * Component naming a beacon's owning avatar, with a squared detection range marked DontPack.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct Beacon : IComponent
	{
		[Refer("avatar")]
		public ulong owner;

        [DontPack]
		public float detectionRangeSq;
	}
}
