/*
 * Component holding a single base character sheet id.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct CharacterSheet : IComponent
	{
		public ulong baseCharacterSheet;
	}
}
