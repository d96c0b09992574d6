/*
 * Declares the game-state TableSet: one Table field per component kind, covering combat, weapons,
 * items, avatars, physics bodies, zombies and their controllers, plus EIDRange fields from which
 * entity IDs are issued. Fields are used by name, so the two tables with the InputAction type, and
 * the two with VisibleRaycast, are told apart only by their field names.
 */
using System;
using ES;
using BEPUutilities;

namespace Common.Game
{
	public class GameStateTables : TableSet<GameStateTables>
	{
		/// <summary>
		/// These first five tables carry DontPack, as do the zombie descriptor, commander and
		/// request tables below; the zombie table itself does not.
		/// </summary>
		[DontPack]
		public Table<Attack> attack;
		[DontPack]
		public Table<LastHeadShotTime> lastHeadShotTime;
		[DontPack]
		public Table<LastKiller> lastKiller;
		[DontPack]
		public Table<KilledEnemy> killedEnemy;
		[DontPack]
		public Table<CommonKillCount> commonKillCount;


		/// <summary>
		/// attackEntity and killedEnemyEntity both span 1 to ulong.MaxValue, so their ranges
		/// overlap each other and contain those of gameEntity and mapEntity.
		/// </summary>
		[Range(1L,ulong.MaxValue)]
		public EIDRange attackEntity;
		[Range(1L,ulong.MaxValue)]
		public EIDRange killedEnemyEntity;

		public Table<MineBag> mineBag;
		public Table<BeaconBag> beaconBag;
		public Table<GrenadeBag> grenadeBag;

		public Table<Beacon> beacon;
		public Table<Detected> detected;
		public Table<Drop> drop;
		public Table<PickupEffect> pickupEffect;

		public Table<ChangingWeapon> changingWeapon;
		[DontPack]
		public Table<GunKickState> gunKickState;
		[DontPack]
		public Table<ViewKickState> viewKickState;
		public Table<KnifeState> knifeState;
		[DontPack]
		public Table<SpreadState> spreadState;
		public Table<ShootCooldown> shootCooldown;
		public Table<JumpCooldown> jumpCooldown;
		public Table<SniperSway> sniperSway;
		[DontPack]
		public Table<Consume> consume;
		[DontPack]
		public Table<UseConsumables> useConsumables;

		[DontPack]
		public Table<Explosion> explosion;
		public Table<ExplosionEffect> explosionEffect;
		public Table<Grenade> grenade;
		public Table<GrenadeState> grenadeState;
		public Table<Kick> kick;
		public Table<KickMessage> kickMessage;
		public Table<Marker> marker;
		public Table<Mine> mine;
		public Table<Mannequin> mannequin;

		[DontPack]
		public Table<Locator> locator;
		[DontPack]
		public Table<LocatorDesc> locatorDesc;
		[DontPack]
		public Table<MovementController> movementController;
		[DontPack]
		public Table<MovementControllerDesc> movementControllerDesc;
		[DontPack]
		public Table<Qte> qte;
		[DontPack]
		public Table<QteDesc> qteDesc;
		public Table<QteFight> qteFight;
		public Table<QteResult> qteResult;
		
		[DontPack]
		public Table<QteFightAvailability> qteFightAvailability;

		public Table<Avatar> avatar;
		public Table<AvatarLoadout> avatarLoadout;
		[DontPack]
		public Table<CreateAvatar> createAvatar;
		[DontPack]
		public Table<EquipAvatarLoadout> equipAvatarLoadout;
		public Table<CharacterStateCards> characterStateCards;
		public Table<CurrentWeaponCard> currentWeaponCard;
		[DontPack]
		public Table<ForgeMegaCardWeapon> forgeMegaCardWeapon;
		
		public Table<Aiming> aiming;
		public Table<Endurance> endurance;
		public Table<Character> character;
		public Table<Hands> hands;
		[DontPack]
		public Table<Regeneration> regeneration;
		public Table<CharacterSheet> characterSheet;
		[DontPack]
		public Table<CharacterSheetParams> characterSheetParams;
		public Table<CardToUse> cardsToUse;
		public Table<Look> look;

		public Table<Client> client;
		public Table<ConnectionRating> connectionRating;
		/// <summary>
		/// The zombie death processor adds a Corpse here under the dead zombie's ID.
		/// </summary>
		public Table<Corpse> corpse;
		[DontPack]
		public Table<Death> death;
		public Table<DeathLog> deathLog;
		[DontPack]
		public Table<DestroyAvatar> destroyAvatar;
		/// <summary>
		/// New zombie IDs come from gameEntity.Next(); this range of 100000000000 to 200000000000
		/// lies entirely above mapEntity's 1000000 to 2000000.
		/// </summary>
		[Range(100000000000L, 200000000000L)]
		public EIDRange gameEntity;

		/// <summary>
		/// Both tables hold InputAction rows and differ only by field: one for deferred reloading,
		/// one for deferred aiming.
		/// </summary>
		public Table<InputAction> startDeferredReloading;
		public Table<InputAction> startDeferredAiming;
		public Table<CharacterState> characterState;
		[DontPack]
		public Table<Target> target;
		/// <summary>
		/// queryVisible and responseVisible share the VisibleRaycast type and are split only by
		/// which field holds a row.
		/// </summary>
		[DontPack]
		public Table<VisibleRaycast> queryVisible;
		[DontPack]
		public Table<VisibleRaycast> responseVisible;
		/// <summary>
		/// Each spawn-logic pass rewrites the occupied flag on these rows.
		/// </summary>
		[DontPack]
		public Table<ZombieSpawnPoint> zombieSpawnPoint;

		[DontPack]
		public Table<PossessionDeterioration> possessionDeterioration;

		[DontPack]
		public Table<RNGState> rngState;

		public Table<CurrentWeapon> currentWeapon;
		public Table<EquippedItem> equippedItem;
		public Table<EquippedPossesion> equippedPossession;
		public Table<Reloading> reloading;
		[DontPack]
		public Table<Shot> shot;
		public Table<WeaponShotEffect> weaponShotEffect;
		public Table<WeaponHitEffect> weaponHitEffect;
		[DontPack]
		public Table<SpawnPoint> spawnPoint;
		[DontPack]
		public Table<SpawnZone> spawnZone;
		[Range(1000000L, 2000000L)]
		public EIDRange mapEntity;

		public Table<Transformation> transformation;
		public Table<BodyVelocity> bodyVelocity;
		[DontPack]
		public Table<Body> body;
		/// <summary>
		/// Zombie spawn adds one row here per zombie, pointing at the shared physics controller
		/// desc, alongside a characterController row.
		/// </summary>
		public Table<CharacterControllerDesc> characterControllerDesc;
		public Table<CharacterController> characterController;
		public Table<Health> health;
		[DontPack]
		public Table<Damage> damage;
		public Table<Flinch> flinch;
		public Table<DamageShock> damageShock;
		public Table<DamageMarker> damageMarker;
		public Table<HitIndicator> hitIndicator;
		[DontPack]
		public Table<RespawnAvatar> respawnAvatar;
		public Table<AllowRespawn> allowRespawn;

		/// <summary>
		/// The spawn logic counts these rows against maxZombieAmount, and the death processor joins
		/// them to Death rows.
		/// </summary>
		public Table<Zombie> zombie;
		[DontPack]
		public Table<ZombieDesc> zombieDesc;
		[DontPack]
		public Table<ZombieCommanderDesc> zombieCommanderDesc;
		/// <summary>
		/// The field is zombieCommanderState while its type is named ZombieComanderState; the spawn
		/// logic reads it and writes back spawnTime.
		/// </summary>
		[DontPack]
		public Table<ZombieComanderState> zombieCommanderState;
		[DontPack]
		public Table<SpawnZombie> spawnZombie;

		[DontPack]
		public Table<GameTime> gameTime;

		public Table<Weapon> weapon;
		public Table<WeaponTrigger> weaponTrigger;
		[DontPack]
		public Table<BarrelDirection> barrelDirection;
		public Table<WeaponAmmo> weaponAmmo;
		public Table<WeaponMod> weaponMod;
	}
}
