/*
 * Holds hp and ap with their maxima, each sized to 11 bits (2048 distinct values), plus a 24-bit
 * last damage time.
 */
using ES;

namespace Common.Game {

	public struct Health : IComponent {

		[Size(bits: 11)] public int hp;
		[Size(bits: 11)] public int maxHp;
		[Size(bits: 11)] public int ap;
		[Size(bits: 11)] public int maxAp;
		[Size(bits: 24)] public int lastDamageTime;

	}

}
