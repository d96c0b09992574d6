/*
 * Component describing a kill: killer avatar and client, victim, item, headshot flag and damage
 * type.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct Death : IComponent
	{
		public ulong killerAvatar;
		public ulong killerClient;
		public ulong victim;
		public ulong itemId;

		public bool isHeadShot;
		public Damage.DamageType dmgType;
	}
}
