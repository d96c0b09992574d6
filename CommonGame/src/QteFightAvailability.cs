/*
 * Holds a 24-bit qte fight available time.
 */
using ES;

namespace Common.Game {

	public struct QteFightAvailability : IComponent {

		[Size(bits: 24)] public int availableTime;

	}

}
