/*
 * Component holding a controller id; PhyBoss's editor handler creates rows of it.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("transformation")]
	public struct CharacterControllerDesc : IComponent
	{
		public ulong controller;
	}
}
