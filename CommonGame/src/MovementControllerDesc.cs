/*
 * Holds a bigAngle value and a rotational speed as floats.
 */
using ES;

namespace Common.Game {

	public struct MovementControllerDesc : IComponent {

		public float bigAngle;
		public float rotationalSpeed;

	}

}
