/*
 * Holds a qte result's 24-bit end time and the attacker position.
 */
using ES;
using BEPUutilities;

namespace Common.Game {

	public struct QteResult : IComponent {

		[Size(bits: 24)] public int endTime;
		public Vector3 attackerPos;

	}

}
