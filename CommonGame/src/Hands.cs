/*
 * Holds the hands state (show, hide, idle or off) with a 24-bit end time.
 */
using ES;

namespace Common.Game {

	public struct Hands : IComponent {

		public State state;
		[Size(bits: 24)] public int endTime;

		public enum State {
			ShowWeapon,
			HideWeapon,
			WeaponIdle,
			WeaponOff
		}

	}

}
