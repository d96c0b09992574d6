/*
 * Holds a locator's Scan or Follow mode, its time, and desc, target and attacker ids.
 */
using ES;

namespace Common.Game {

	public struct Locator : IComponent {

		public Mode mode;
		public int time;
		public ulong desc;
		public ulong target;
		public ulong attacker;

		public enum Mode {

			Scan,
			Follow

		}

	}

}
