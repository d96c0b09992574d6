/*
 * Component marking where an avatar took damage and when the marker was created.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct DamageMarker : IComponent
	{
        /// <summary>
        /// The avatar being damaged
        /// </summary>
		[Refer("avatar")]
		public ulong avatar;
        [Size(1,5,10)]
		public Vector3 damagePosition;
		[Size(24)]
		public int createdTime;
	}
}
