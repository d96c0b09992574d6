/*
 * Holds an avatar's sniper sway amplitude coefficient and endurance before regaining.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("avatar")]
	public struct SniperSway : IComponent {

		public float amplitudeCoefficient;
		public float enduranceBeforeRegaining;

	}

}
