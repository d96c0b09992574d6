/*
 * Input-action component carrying a single CharacterState.Move value.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("inputAction")]
	public struct ChangeMoveState : IComponent
	{
		public CharacterState.Move state;
	}
}
