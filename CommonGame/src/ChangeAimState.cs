/*
 * Input-action component carrying a single CharacterState.Aim value.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("inputAction")]
	public struct ChangeAimState : IComponent
	{
		public CharacterState.Aim state;
	}
}
