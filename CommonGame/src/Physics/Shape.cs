/*
 * Holds a shape's reference to its material.
 */
using ES;
using ES.Constraints;

namespace Common.Game.Physics {

	public struct Shape : IComponent {

		[Refer("material")] public ulong material;

	}

}
