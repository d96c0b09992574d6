/*
 * Log entry for a kill, with avatar, client and user ids for both killer and victim, plus weapon
 * item, creation time, headshot flag and damage type.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct DeathLog : IComponent
	{
		public ulong killerAvatarId;
		public ulong killerClientId;
		public ulong killerUserId;
		public ulong victimAvatarId;
		public ulong victimClientId;
		public ulong victimUserId;
		public ulong weaponItemId;
		[Size(24)]
		public int createdTime;
		public bool isHeadShot;
		public Damage.DamageType dmgType;
	}
}
