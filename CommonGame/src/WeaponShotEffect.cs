/*
 * Records a weapon shot effect's shooter avatar and 24-bit shot time.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	public struct WeaponShotEffect : IComponent {

		[Refer("avatar")] public ulong shooter;
		[Size(bits: 24)] public int shotTime;

	}

} // Common.Game
