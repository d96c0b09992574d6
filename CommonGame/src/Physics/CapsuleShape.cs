/*
 * Holds a capsule's radius and half height; the Require attribute ties it to shape.
 */
using ES;
using ES.Constraints;

namespace Common.Game.Physics {

	[Require("shape")]
	public struct CapsuleShape : IComponent {

		public float radius;
		public float halfHeight;

	}

}
