/*
 * Component pairing a character sheet reference with a card id.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct CardToUse : IComponent
	{
		[Refer("characterSheet")]
		public ulong characterSheet;
		public ulong card;
	}
}
