/*
 * Holds a single shoot cooldown value marked for interpolation.
 */
using ES;

namespace Common.Game {

	public struct ShootCooldown : IComponent {

		[Interpolate] public float value;

	}

}
