/*
 * Holds a box shape's hx, hy and hz floats; the Require attribute ties it to shape.
 */
using ES;
using ES.Constraints;

namespace Common.Game.Physics {

	[Require("shape")]
	public struct BoxShape : IComponent {

		public float hx;
		public float hy;
		public float hz;

	}

}
