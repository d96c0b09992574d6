/*
 * Weapon component tracking a switch phase (Inactive, Show or Hide) and when it ends.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("weapon")]
	public struct ChangingWeapon : IComponent
	{
		public enum State
		{
			Inactive,Show,Hide
		}
		public State state;
		[Size(24)]
		public int endTime;
	}
}
