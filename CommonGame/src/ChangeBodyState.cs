/*
 * Input-action component carrying a single CharacterState.Body value.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("inputAction")]
	public struct ChangeBodyState : IComponent
	{
		public CharacterState.Body state;
	}
}
