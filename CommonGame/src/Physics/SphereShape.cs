/*
 * Holds a sphere's radius; the Require attribute ties it to shape.
 */
using ES;
using ES.Constraints;

namespace Common.Game.Physics {

	[Require("shape")]
	public struct SphereShape : IComponent {

		public float radius;

	}

}
