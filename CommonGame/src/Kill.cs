/*
 * Records a kill index and the victim's primary weapon, a reference into items and weapon.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	public struct Kill : IComponent {

		[Refer("items", "weapon")] public ulong victimPrimaryWeapon;
		public int index;

	}

}
