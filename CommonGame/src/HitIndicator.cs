/*
 * Records the shooting avatar and the created time in 24 bits.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	public struct HitIndicator : IComponent {

		[Refer("avatar")] public ulong shooter;
		[Size(bits: 24)] public int createdTime;

	}

}
