/*
 * Dropped pickup component: DropType (Health or Ammo), team, owner and a DontPack disappearance
 * time.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct Drop : IComponent
	{
		public DropType type;
		public ulong team;
		public ulong owner;
		[DontPack]
		public int dissapearTime;
	}
	public enum DropType
	{
		Health, Ammo
	}
}
