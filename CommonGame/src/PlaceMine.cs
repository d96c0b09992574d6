/*
 * Requests a mine placement for an avatar with damage, detectionRangeSq, damage distances,
 * activation time, explosion delay, item and position; Mine holds the same fields plus
 * explosionTime.
 */
using ES;
using ES.Constraints;
using BEPUutilities;

namespace Common.Game {

	public struct PlaceMine : IComponent {

		[Refer("avatar")] public ulong owner;
		public float minDamage;
		public float maxDamage;
		public float detectionRangeSq;
		public float minDamageDistance;
		public float maxDamageDistance;
		public int activationTime;
		public int explosionDelay;
		public ulong item;
		public Vector3 position;

	}

}
