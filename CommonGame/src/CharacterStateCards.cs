/*
 * Character-state component holding the move, body and aim cards in use, each a cardsToUse
 * reference.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("characterState")]
	public struct CharacterStateCards : IComponent
	{
		[Refer("cardsToUse")]
		public ulong moveCardInUse;
		[Refer("cardsToUse")]
		public ulong bodyCardInUse;
		[Refer("cardsToUse")]
		public ulong aimCardInUse;
	}
}
