/*
 * One damage event: attacker and victim ids at entity, avatar and client level, the weapon and
 * item, amount fields (absolute, relative, health amount and percent, armour penetration), and the
 * hit box, source type and mode that select how the amount applies.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct Damage : IComponent
	{
		public enum DamageType
		{
			Shot, Explosion, GroundHit, LethalSpeed, ZombieQte, Knife, Suicide,
			/// <summary>
			/// Deaths from these sources count as custom deaths in the kill achievements.
			/// </summary>
			Beacon, OverloadPillar, Mid, Storm, StormSource
		}
		public enum DamageMode
		{
			Additive, 
            Percent,
            PercentWithMinimum
		}
		/// <summary>
		/// Only this id field carries a Refer attribute, pointing at health; the other ids carry
		/// none.
		/// </summary>
		[Refer("health")]
		public ulong attacker;
		public ulong victim;
		public ulong attackerAvatar;
		public ulong attackerClient;
		public ulong victimAvatar;
		public ulong weapon;
		public ulong itemId;

        public int healthAmount;
        public int healthPercent;
        public int absoluteDamage;
		public float relativeDamage;
		public float armourPenetration;

		public HitBoxType hitBoxType;
		public DamageType dmgType;
		public DamageMode dmgMode;
	}
}
