/*
 * Holds a physics material's static and dynamic friction and bounciness.
 */
using ES;

namespace Common.Game.Physics {

	public struct Material : IComponent {

		public float staticFriction;
		public float dynamicFriction;
		public float bounciness;

	}

}
