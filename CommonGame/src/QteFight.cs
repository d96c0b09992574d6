/*
 * Holds a qte fight's attacker, 24-bit update and end times, and the victim and attacker
 * positions.
 */
using ES;
using ES.Constraints;
using BEPUutilities;

namespace Common.Game {

	public struct QteFight : IComponent {

		public ulong attacker;
		[Size(bits: 24)] public int updateTime;
		[Size(bits: 24)] public int endTime;
		public Vector3 victimPos;
		public Vector3 attackerPos;

	}

}
