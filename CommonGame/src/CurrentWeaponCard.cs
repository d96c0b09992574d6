/*
 * Component referring to a weapon and to the cards in use for the weapon and for its state.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct CurrentWeaponCard : IComponent
	{
		[Refer("cardsToUse")]
		public ulong weaponCardInUse;
		[Refer("cardsToUse")]
		public ulong weaponStateCardInUse;
		[Refer("weapon")]
		public ulong weapon;
	}
}
