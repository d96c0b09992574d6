/*
 * Requests a beacon at a position, with owner and detectionRangeSq marked DontPack.
 */
using ES;
using ES.Constraints;
using BEPUutilities;

namespace Common.Game {

	public struct PlaceBeacon : IComponent {

		[DontPack] [Refer("avatar")] public ulong owner;
		public Vector3 position;
		[DontPack] public float detectionRangeSq;

	}

}
