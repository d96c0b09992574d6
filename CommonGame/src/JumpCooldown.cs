/*
 * Holds a single jump cooldown power value marked for interpolation.
 */
using ES;

namespace Common.Game {

	public struct JumpCooldown : IComponent {

		[Interpolate] public float power;

	}

}
