/*
 * Records a weapon hit effect: the shooter avatar, a 24-bit shot time, the damage type and a
 * direction.
 */
using ES;
using ES.Constraints;
using BEPUutilities;

namespace Common.Game {

	public struct WeaponHitEffect : IComponent {

		[Refer("avatar")] public ulong shooter;
		[Size(bits: 24)] public int shotTime;
		public Damage.DamageType hitType;
		public Vector3 direction;

	}

}
