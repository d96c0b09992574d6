/*
 * Holds the current and previous trigger state.
 */
using ES;

namespace Common.Game {

	public struct WeaponTrigger : IComponent {

		public bool prevTriggerState;
		public bool triggerState;

	}

}
