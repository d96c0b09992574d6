/*
 * Holds ammo in clip and in inventory, each a 10-bit uint from 0 to 1023.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("weapon")]
	public struct WeaponAmmo : IComponent {

		[Size(bits: 10)] public uint ammoInClip;
		[Size(bits: 10)] public uint ammoInInventory;

	}

}
