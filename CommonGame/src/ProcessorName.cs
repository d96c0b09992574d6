/*
 * Declares the processor role flags and the list of named processors, each tagged by a
 * ProcessorCondition attribute with the roles it belongs to. The flags are single bits so a
 * condition can name several roles at once, from one role up to all three. Names near the start
 * cover navigation, input, respawn and cards; the middle covers explosives, scoring, movement and
 * weapons; the end covers physics and views seen only in the Unity role.
 */
using System;
using ES;

namespace Common.Game {
	/// <summary>
	/// Each role is one bit: Server 1, Unity 2, Bot 4, so a mix is their sum, for example Server |
	/// Bot = 5.
	/// </summary>
	[Flags]
	public enum ProcessorFlags {
		None = 0,
		Server = 1,
		Unity = 2,
		Bot = 4,
		/// <summary>
		/// Client equals 6, the Unity and Bot bits together, and adds no bit of its own.
		/// </summary>
		Client = Unity | Bot,
		/// <summary>
		/// The client match worker runs the Unity processors.
		/// </summary>
		MatchWorker = Unity
	}
	/// <summary>
	/// Members take implicit values from 0 in declaration order (SyncNavigation 0, Navigation 1,
	/// UpdateNPC 2), so inserting or moving a name shifts the value of every later one; any code
	/// that keeps these numbers would then see different processors.
	/// </summary>
	public enum ProcessorName {
		/// <summary>
		/// Only three names carry the Bot flag alone: SyncNavigation, BotMovement and SearchTarget.
		/// </summary>
		[ProcessorCondition(ProcessorFlags.Bot)] SyncNavigation,
		/// <summary>
		/// Navigation and SetControllers use Server | Bot (5), the Unity bit left out.
		/// </summary>
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Bot)] Navigation,
		[ProcessorCondition(ProcessorFlags.Server)] UpdateNPC,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Bot)] SetControllers,

		/// <summary>
		/// AddInputCommands and UpdateLocalMegaCards use Client, that is Unity | Bot (6), the
		/// Server bit left out.
		/// </summary>
		[ProcessorCondition(ProcessorFlags.Client)] AddInputCommands,

		[ProcessorCondition(ProcessorFlags.Bot)] BotMovement,
		/// <summary>
		/// ProduceInputActions, like UpdateCharacterControllers and SyncControllers, uses Server |
		/// Unity (3), so its condition leaves out the Bot bit.
		/// </summary>
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity)] ProduceInputActions,
		[ProcessorCondition(ProcessorFlags.Server)] ProduceRespawnActions,
		[ProcessorCondition(ProcessorFlags.Server)] AutoRespawnAvatars,
		[ProcessorCondition(ProcessorFlags.Server)] RespawnAvatars,
		[ProcessorCondition(ProcessorFlags.Server)] CreateAvatars,

		[ProcessorCondition(ProcessorFlags.Client)] UpdateLocalMegaCards,
		/// <summary>
		/// Server | Unity | Bot is 7, every role bit set; the card, cooldown, shock, movement,
		/// reloading, hands and aiming names share this condition.
		/// </summary>
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] PrepareMegaCardsWeapon,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] ForgeMegaCards,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] CharacterStateCards,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] WeaponCards,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] CopyFromBaseCharacterSheetValues,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] ApplyCards,
		[ProcessorCondition(ProcessorFlags.Server)] PostCreateAvatars,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] PrepareRandom,

		/// <summary>
		/// The grenade, beacon and mine checks carry Server alone (1), as do the scoring, damage
		/// and death names below.
		/// </summary>
		[ProcessorCondition(ProcessorFlags.Server)] CheckGrenade,
		[ProcessorCondition(ProcessorFlags.Server)] CheckBeacon,
		[ProcessorCondition(ProcessorFlags.Server)] CheckMine,
		[ProcessorCondition(ProcessorFlags.Server)] KillMine,

		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] Endurance,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] JumpCooldown,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] ShootCooldown,

		[ProcessorCondition(ProcessorFlags.Server)] ScoreShots,
		[ProcessorCondition(ProcessorFlags.Server)] ScoreAttacks,
		[ProcessorCondition(ProcessorFlags.Server)] Damage,
		[ProcessorCondition(ProcessorFlags.Server)] StoreScoreInfo,
		[ProcessorCondition(ProcessorFlags.Server)] UpdateTotalScore,
		[ProcessorCondition(ProcessorFlags.Server)] AchievementsForKill,
		[ProcessorCondition(ProcessorFlags.Server)] Corpse,
		[ProcessorCondition(ProcessorFlags.Server)] Death,
		[ProcessorCondition(ProcessorFlags.Server)] DestroyAvatar,

		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] DamageMarker,
		[ProcessorCondition(ProcessorFlags.Server)] HitIndicator,
		[ProcessorCondition(ProcessorFlags.Server)] Regeneration,

		[ProcessorCondition(ProcessorFlags.Server)] InitShock,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] UpdateShock,

		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] AvatarMovement,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] StartReloadingWeapon,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] CancelReloadingWeapon,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] ChangeMoveState,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] ChangeBodyState,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] ChangeAimState,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] WeaponTriggers,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] WeaponDirection,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] Knife,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] WeaponShooting,
		[ProcessorCondition(ProcessorFlags.Server)] Suicide,
		[ProcessorCondition(ProcessorFlags.Server)] Pickup,
		[ProcessorCondition(ProcessorFlags.Server)] UpdateKickWarning,

		[ProcessorCondition(ProcessorFlags.Bot)] SearchTarget,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] LogicalReloading,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] Reloading,

		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] StartChangingWeapon,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] ShowWeapon,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] HideWeapon,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] Hands,

		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] Aiming,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] SniperSway,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] Spread,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] ViewKick,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity | ProcessorFlags.Bot)] GunKick,

		[ProcessorCondition(ProcessorFlags.Server)] SpawnZones,
		[ProcessorCondition(ProcessorFlags.Server)] ThrowGrenade,
		[ProcessorCondition(ProcessorFlags.Server)] PlaceMine,
		[ProcessorCondition(ProcessorFlags.Server)] PlaceBeacon,
		[ProcessorCondition(ProcessorFlags.Server)] Explosion,

		// Physics
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity)] UpdateCharacterControllers,
		/// <summary>
		/// UpdatePhysics and SyncPhysics are Server only, while the controller names between them
		/// also carry Unity.
		/// </summary>
		[ProcessorCondition(ProcessorFlags.Server)] UpdatePhysics,
		[ProcessorCondition(ProcessorFlags.Server | ProcessorFlags.Unity)] SyncControllers,
		[ProcessorCondition(ProcessorFlags.Server)] SyncPhysics,
		[ProcessorCondition(ProcessorFlags.Server)] FallDamage,
		[ProcessorCondition(ProcessorFlags.Server)] ShotRaycasts,
		/// <summary>
		/// AddCharacterControllerVars is the one physics name tagged Unity alone.
		/// </summary>
		[ProcessorCondition(ProcessorFlags.Unity)] AddCharacterControllerVars,

		// Client
		[ProcessorCondition(ProcessorFlags.Unity)] SaveLocalAvatar,

		/// <summary>
		/// Run by GameMatchBase directly, not as tick steps: UpdateLight stands in for a tick while
		/// there is no local avatar, the others refresh the views of received character sheets.
		/// </summary>
		[ProcessorCondition(ProcessorFlags.Unity)] UpdateLight,
		[ProcessorCondition(ProcessorFlags.Unity)] UpdateCharacterSheetCardsLayout,
		[ProcessorCondition(ProcessorFlags.Unity)] UpdateCharacterSheet,
		[ProcessorCondition(ProcessorFlags.Unity)] UpdateCharacterMoveParameter,
		/// <summary>
		/// AnimationHairSpringSetup is the last member; a name added after it takes the next value
		/// without shifting any earlier one.
		/// </summary>
		[ProcessorCondition(ProcessorFlags.Unity)] AnimationHairSpringSetup
	}

}
