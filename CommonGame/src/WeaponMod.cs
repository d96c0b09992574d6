/*
 * Links a weapon to a weapon modifier item through two references.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	public struct WeaponMod : IComponent {

		[Refer("weapon")] public ulong weapon;
		[Refer("items", "weaponModifier")] public ulong mod;

	}

}
