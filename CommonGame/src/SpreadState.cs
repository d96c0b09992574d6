/*
 * Holds an avatar's current and target spread, an isAds flag and a rotation.
 */
using ES;
using ES.Constraints;
using BEPUutilities;

namespace Common.Game {

	[Require("avatar")]
	public struct SpreadState : IComponent {

		public float currentSpread;
		public float targetSpread;
		public bool isAds;
		public Quaternion rotation;

	}

}
