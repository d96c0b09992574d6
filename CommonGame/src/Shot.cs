/*
 * Carries one shot's data: shooter, a damage pair tied to a minimum and maximum distance, armor
 * penetration, per-limb multipliers, spread radius, ray origin and direction, item, tick and
 * damage type.
 */
using ES;
using ES.Constraints;
using BEPUutilities;
using Common.Game.Physics;

namespace Common.Game {

	public struct Shot : IComponent {

		[Refer("avatar")] public ulong shooter;
		public float minDistance;
		public float maxDistance;
		/// <summary>
		/// Damage at minDistance and at maxDistance, kept as ints while the distances are floats.
		/// </summary>
		public int damageOnMinDistance;
		public int damageOnMaxDistance;
		public float percent; // Процент от 0 до 1
		public float armorPenetration;
		/// <summary>
		/// One multiplier per HitBoxType limb: head, body, leg and arm; BoundingVolume has none
		/// here.
		/// </summary>
		public float headMultiplier;
		public float bodyMultiplier;
		public float legMultiplier;
		public float armMultiplier;
		public float radius; // Разброс
		public Vector3 origin;
		public Vector3 direction;
		public ulong itemId;
		[Size(bits: 24)] public int tick;
		/// <summary>
		/// This mannequin id and hit box type pair is marked DontPack, as on MoveAction.
		/// </summary>
		[DontPack] public ulong mannequinAtGunPoint;
		[DontPack] public HitBoxType hitBoxType;
		public Damage.DamageType damageType;

	}

}
