using System;
using System.Diagnostics;
using BEPUutilities;
using Common.Debug;
using Common.Game.Physics;

namespace Common.Game
{
	public partial class GameState
	{
		public static void
		ProcessPossessionCreated( GameState gs2, ulong equippedID, ref Equipped equipped, ulong possessionID, ref Possession possession, ulong accountID, ref ES.EmptyIdComponent empty )
		{
			// These defaults are kept when the item has no repair entry, so every possession
			// starts with deterioration 2.
			var repairItem = new RepairItem { fragility = 2, repairCost = 1, costLimit = 100 };

			gs2.items.repairItem.TryGetCopy( possession.item, ref repairItem );
			// The deterioration is overwritten if a row exists for this possession, and added
			// otherwise.
			if ( !gs2.tables.possessionDeterioration.Assign( possessionID,
			    ( ref PossessionDeterioration pd, RepairItem templateValue ) => { pd.deterioration = repairItem.fragility; }, repairItem ) )
			{
				gs2.tables.possessionDeterioration.Add( possessionID, new PossessionDeterioration { deterioration = repairItem.fragility } );
			}
		}
		

		public static void
		ProcessDeathCreated( GameState gs, ulong deathId, ref Death death )
		{
			// The death log gets its own new entity id. Killer and victim user ids are filled in
			// later by the grant processors.
			gs.tables.deathLog.Add( gs.tables.gameEntity.Next(), new DeathLog
			{
				killerAvatarId = death.killerAvatar,
				killerClientId = death.killerClient,
				victimAvatarId = death.victim,
				weaponItemId = death.itemId,
				isHeadShot = death.isHeadShot,
				dmgType = death.dmgType,
				createdTime = gs.Time,
			} );
		}

		public static void
		ProcessDeathLogKillerClientInstanceGrant( GameState gs, ulong deathLogId, ref DeathLog deathLogEntry, ulong clientId, ref Client killerClient, ulong userId, ref Account killerUser )
		{
			deathLogEntry.killerUserId = userId;
		}

		public static void
		ProcessDeathLogVictimAvatarInstanceGrant( GameState gs, ulong deathLogId, ref DeathLog deathLogEntry, ulong avatarId, ref Avatar victimAvatar, ulong clientId, ref Client victimClient, ulong userId, ref Account victimUser )
		{
			deathLogEntry.victimClientId = clientId;
			deathLogEntry.victimUserId = userId;
		}

		public static void
		ProcessDestroyAvatar( GameState gs, ulong id, ref DestroyAvatar destroy )
		{
			gs.Log.Trace( LogTag.GameState, "destroy avatar", id );

			var tables = gs.tables;

			tables.character.Delete( id );
			tables.avatar.Delete( id );
			tables.health.Delete( id );
			tables.regeneration.Delete( id );
			tables.endurance.Delete( id );
			tables.jumpCooldown.Delete( id );
			tables.shootCooldown.Delete( id );
			tables.look.Delete( id );
			tables.transformation.Delete( id );
			tables.bodyVelocity.Delete( id );
			tables.characterController.Delete( id );
			tables.characterControllerDesc.Delete( id );
			tables.characterState.Delete( id );
			tables.characterStateCards.Delete( id );
			tables.hands.Delete( id );
			tables.currentWeapon.Delete( id );
			tables.characterSheetParams.Delete( id );
			tables.characterSheet.Delete( id );
			tables.currentWeaponCard.Delete( id );
			tables.avatarLoadout.Delete( id );
			tables.target.Delete( id );
			tables.aiming.Delete( id );
			tables.qteFightAvailability.Delete( id );
			tables.cardsToUse.RemoveAll( ( CardToUse c ) => c.characterSheet == id );
			tables.damageMarker.RemoveAll( ( DamageMarker dm ) => dm.avatar == id );
			tables.damageShock.RemoveAll( ( DamageShock ds ) => ds.avatar == id );
			tables.flinch.RemoveAll( ( Flinch c ) => c.victim == id );
			tables.hitIndicator.RemoveAll( ( HitIndicator c ) => c.shooter == id );
			tables.mannequin.Delete( id );
			// Attacks are removed on both sides, whether this avatar is the attacker or the
			// victim, so no attack refers to a deleted avatar.
			tables.attack.RemoveAll( ( Attack c ) => c.attacker == id || c.victim == id );
			tables.barrelDirection.Delete( id );
			tables.spreadState.Delete( id );
			tables.viewKickState.Delete( id );
			tables.gunKickState.Delete( id );
			tables.knifeState.Delete( id );
			tables.grenadeState.Delete( id );
			tables.rngState.Delete( id );
			tables.sniperSway.Delete( id );
			tables.beacon.FindAndAssign<ulong,GameState>( ( ulong beaconID, ref Beacon beacon, ulong avatarID, GameState gameState ) =>
			{
				// Each beacon owned by the destroyed avatar gets lethal suicide damage before the
				// beacon rows are removed below. The damage is queued as an entity, so it is
				// handled by the damage processing rather than here.
				if ( beacon.owner == avatarID )
				{
					gameState.tables.damage.Add( gameState.tables.gameEntity.Next(), new Damage { healthAmount = 100, victimAvatar = beaconID, attackerAvatar = 0, attackerClient = 0, dmgType = Damage.DamageType.Suicide } );
				}
			}, id, gs );
			tables.beacon.RemoveAll( (Beacon c) => c.owner == id);
			tables.detected.RemoveAll( ( Detected c ) => c.pry == id );
			tables.pickupEffect.RemoveAll( ( PickupEffect c ) => c.pickuper == id );
			tables.marker.Delete( id );
		}

		public static void
		ProcessStartDeferredReloading( GameState gs, ulong actionID, ref InputAction startDeferredReloading )
		{
			var startReloadingEntity = gs.NewInputAction( startDeferredReloading.observeTime, startDeferredReloading.character );
			gs.inputActions.startReloadingWeapon.Add( startReloadingEntity );
		}

		public static void
		ProcessStartDeferredAiming( GameState gs, ulong actionID, ref InputAction startDeferredAiming )
		{
			var changeAction = new ChangeAimState
			{
				state = CharacterState.Aim.Aim,
			};
			var startAimEntity = gs.NewInputAction( startDeferredAiming.observeTime, startDeferredAiming.character );
			gs.inputActions.changeAimState.Add( startAimEntity,  changeAction );
		}

		public static void
		ProcessMoveAction( GameState gs, ulong actionID, ref MoveAction moveAction, ref InputAction action, ulong charID, ref Transformation transform, ref Look look, ref CharacterController controller, ref CharacterSheetParams charSheetParams, ref CharacterState charState )
		{
			float yaw   = moveAction.yaw;
			float pitch = moveAction.pitch;

			look.dir   = Quaternion.FromEuler( new Vector3( pitch, yaw, 0.0f ) );
			look.yaw   = Utility.TruncateAngle( yaw );
			look.pitch = Utility.TruncateAngle( pitch );
			transform.rotationAngle = yaw;
			transform.rotation = Quaternion.FromEuler( new Vector3( 0.0f, yaw, 0.0f ) );

			// Freeze is cleared every tick, so it stays set only while a QTE row exists for the
			// character.
			controller.freeze = false;

			if ( gs.tables.qteFight.Exists( charID ) )
			{
				var desc = gs.tables.qteFight.GetCopy( charID );
				var targetPosition = desc.attackerPos;
				// During a QTE fight or its result, the body turns toward the attacker on the
				// horizontal plane and movement is frozen. This overrides the yaw sent by the
				// client.
				transform.rotation = Quaternion.LookRotationZeroY( targetPosition - transform.position );
				transform.rotationAngle = transform.rotation.ToEuler().Y;
				controller.freeze = true;
			}
			else if ( gs.tables.qteResult.Exists( charID ) )
			{
				var desc = gs.tables.qteResult.GetCopy( charID );
				var targetPosition = desc.attackerPos;
				transform.rotation = Quaternion.LookRotationZeroY( targetPosition - transform.position );
				transform.rotationAngle = transform.rotation.ToEuler().Y;
				controller.freeze = true;
			}

			ProcessMoveParameters( gs, charID, ref controller, ref charSheetParams, ref charState );
			controller.wishDirection = moveAction.wishDirection;
			controller.lookRotation = transform.rotation;
			controller.jump = moveAction.jump;
		}

		public static void
		ProcessMoveParameters( GameState gs, ulong charID, ref CharacterController controller, ref CharacterSheetParams charSheetParams, ref CharacterState charState )
		{
			if ( charState.aim == CharacterState.Aim.Aim )
			{
				controller.speedLimitForward  = charSheetParams.speedLimitForwardAim;
				controller.speedLimitSide     = charSheetParams.speedLimitSideAim;
				controller.speedLimitBackward = charSheetParams.speedLimitBackwardAim;
			}
			else
			{
				controller.speedLimitForward  = charSheetParams.speedLimitForward;
				controller.speedLimitSide     = charSheetParams.speedLimitSide;
				controller.speedLimitBackward = charSheetParams.speedLimitBackward;
			}
			controller.maxAirSpeed = charSheetParams.maxAirSpeed;
			controller.landingFrictionMutiplier = charSheetParams.landingFrictionMultiplier;
		}

		public static void
		ProcessChangeBodyState( GameState gs, ulong actionID, ref ChangeBodyState change, ref InputAction inputAction, ulong charID, ref CharacterState charState, ulong mannequinID, ref Mannequin mannequin )
		{
			charState.body = change.state;
			switch ( change.state )
			{
				case CharacterState.Body.Stand:
					mannequin.mannequinDesc = gs.phyDescTables.mannequinDesc.First( ( MannequinDesc a ) => a.type == MannequinType.HumanoidStand );
					break;
				case CharacterState.Body.Crouch:
					mannequin.mannequinDesc = gs.phyDescTables.mannequinDesc.First( ( MannequinDesc a ) => a.type == MannequinType.HumanoidCrouch );
					break;
			}
		}

		public static void
		ProcessChangeMoveState( GameState gs, ulong actionID, ref ChangeMoveState change, ref InputAction inputAction, ulong charID, ref CharacterState charState )
		{
			charState.move = change.state;
		}

		public static void
		ProcessChangeAimState( GameState gs, ulong actionID, ref ChangeAimState change, ref InputAction inputAction, ulong charID, ref CharacterState charState, ref CurrentWeapon currentWeapon, ulong weaponID, ref ChangingWeapon changingWeapon )
		{
			if ( ( change.state == CharacterState.Aim.Aim ) && ( changingWeapon.state != ChangingWeapon.State.Inactive ) )
			{
				// While the weapon is being changed, aiming is deferred instead of applied. A
				// deferred aim is queued only if none is already pending for this character.
				if ( gs.tables.startDeferredAiming.First( c => c.character == charID ) == 0 )
				{
					gs.tables.startDeferredAiming.AddReplace( actionID, new InputAction { character = inputAction.character, observeTime = inputAction.observeTime } );
				}
			} else
			{
				charState.aim = change.state;
			}
		}

		public static void
		ProcessAvatarCreated( GameState gs, ulong avatarId, ref RNGState rngState, ref Avatar avatar )
		{
			// Each avatar's RNG is seeded from the current time plus its client id, so two avatars
			// of different clients created in the same tick get different sequences.
			RandomXoroshiro.Seed( ref rngState, (ulong)gs.Time + avatar.client );
		}

		public static void
		ProcessReloading( GameState gs, ulong weaponID, ref Reloading reloading, ref WeaponAmmo ammo, ref Weapon weapon, ulong charID, ref CharacterSheetParams charSheetParams )
		{
			// The count time is pushed to MaxTime so this stage runs only once per scheduled
			// count, until the reloading stage sets a new count time.
			reloading.countTime = MaxTime;
			if ( charSheetParams.reloadOneByOne > 0 )
			{
				// One-by-one mode moves a single round per cycle. The inventory is unsigned, so
				// this relies on the Cycle stage ending the reload once the inventory reaches
				// zero.
				ammo.ammoInInventory -= 1;
				ammo.ammoInClip += 1;
			} else
			{
				ammo.ammoInInventory += ammo.ammoInClip;
				ammo.ammoInClip = Math.Min( ammo.ammoInInventory, (uint)charSheetParams.weaponAmmoInClip );
				// Reloads the whole clip at once: the clip's rounds go back to the inventory
				// first, then the clip is refilled from the pool. With 5 in the clip, 20 in the
				// inventory and a 30-round clip, the pool is 25, the clip becomes 25 and the
				// inventory 0.
				ammo.ammoInInventory -= ammo.ammoInClip;
			}
		}

		public static void
		ProcessReloadingStage( GameState gs, ulong weaponID, ref Reloading reloading, ref WeaponAmmo ammo, ref Weapon weapon, ulong charID, ref CharacterSheetParams charSheetParams )
		{

			switch ( reloading.state )
			{
				case Reloading.State.Inactive:
					break;
				case Reloading.State.Default:
					reloading.state = Reloading.State.Inactive;
					break;
				case Reloading.State.Full:
					reloading.state = Reloading.State.Inactive;
					break;
				case Reloading.State.Begin:
					reloading.state = Reloading.State.Cycle;
					reloading.endTime += ToTicksExtension.ToTicks(charSheetParams.weaponReloadDuration);
					// The count time lands before the end of the cycle by (1 - actualPercent) of
					// the duration. With a duration of 2 s and 0.6 percent, rounds are counted 0.8
					// s before the cycle ends.
					reloading.countTime = reloading.endTime + ToTicksExtension.ToTicks( (charSheetParams.weaponReloadActualPercent - 1.0f) * charSheetParams.weaponReloadDuration);
					break;
				case Reloading.State.Cycle:
					// One-by-one reloading stops when the inventory is empty or the clip is full.
					// Otherwise it schedules another cycle and another count.
					if ((ammo.ammoInInventory == 0) || (ammo.ammoInClip == (int)charSheetParams.weaponAmmoInClip))
					{
						reloading.state = Reloading.State.End;
						// The cycle is reset to 1 on entering End, so a later reload starts its
						// numbering from the first cycle.
						reloading.cycle = 1;
						reloading.endTime += ToTicksExtension.ToTicks(charSheetParams.weaponReloadEndDuration);
						break;
					}
					reloading.cycle += 1;
					reloading.endTime += ToTicksExtension.ToTicks(charSheetParams.weaponReloadDuration);
					reloading.countTime = reloading.endTime + ToTicksExtension.ToTicks( (charSheetParams.weaponReloadActualPercent - 1.0f) * charSheetParams.weaponReloadDuration);
					break;
				case Reloading.State.End:
					reloading.state = Reloading.State.Inactive;
					break;
				case Reloading.State.Canceled:
					reloading.state = Reloading.State.Inactive;
					break;
			}
		}
	
		public static void
		ProcessStartReloadingWeapon( GameState gs, ulong actionID, ref StartReloadingWeapon startAction, ref InputAction action, ulong charID, ref CharacterSheetParams charSheetParams, ref CurrentWeapon currentWeapon, ulong weaponID, ref Reloading reloading, ref WeaponAmmo ammo, ref Weapon weapon )
		{
			// A burst weapon cannot start reloading at once. Only one deferred reload is queued
			// per character, and it becomes a reload input later.
			if ( weapon.isBurst )
			{
				if ( gs.tables.startDeferredReloading.First( c => c.character == charID ) == 0 )
				{
					gs.tables.startDeferredReloading.AddReplace( actionID, new InputAction { character = action.character, observeTime = action.observeTime } );
				}
			} else
			{
				reloading.cycle = 1;
				if (charSheetParams.reloadOneByOne > 0)
				{
					reloading.state = Reloading.State.Begin;
					reloading.endTime = gs.Time + ToTicksExtension.ToTicks( charSheetParams.weaponReloadBeginDuration );
					reloading.countTime = MaxTime;
				} else
				{
					if ( ammo.ammoInClip == 0 )
					{
						reloading.state = Reloading.State.Full;
						reloading.endTime = gs.Time + ToTicksExtension.ToTicks( charSheetParams.weaponReloadFullDuration );
					}
					else
					{
						reloading.state = Reloading.State.Default;
						reloading.endTime = gs.Time + ToTicksExtension.ToTicks( charSheetParams.weaponReloadDuration );
					}
					// For a single-step reload the rounds are counted at actualPercent of the
					// normal reload duration, even when the Full duration decides endTime.
					var countTime = ToTicksExtension.ToTicks(charSheetParams.weaponReloadDuration * charSheetParams.weaponReloadActualPercent);
					reloading.countTime = gs.Time + countTime;
				}
			}
		}
	
		public static void
		ProcessCancelReloadingWeapon( GameState gs, ulong actionID, ref CancelReloadingWeapon cancelAction, ref InputAction action, ulong charID, ref CharacterSheetParams charSheetParams, ref CurrentWeapon currentWeapon, ulong weaponID, ref Reloading reloading )
		{
			if (reloading.state != Reloading.State.Canceled)
			{
				reloading.state = Reloading.State.Canceled;
				reloading.endTime = gs.Time + ToTicksExtension.ToTicks( charSheetParams.weaponReloadCancelDuration );
			}
		}

		public static void
		ProcessWeaponTriggerBeforeTrigger( GameState gs, ulong id, ref WeaponTrigger trigger )
		{
			// The trigger is cleared each tick before shot actions set it again. The previous
			// state is kept so a press can be told apart from a hold.
			trigger.prevTriggerState = trigger.triggerState;
			trigger.triggerState = false;
		}

		public static void
		ProcessWeaponTriggerTrigger( GameState gs, ulong id, ref ShotAction shotAction, ref InputAction inputAction, ulong charId, ref CurrentWeapon currentWeapon, ulong weaponId, ref WeaponTrigger weaponTrigger )
		{
			weaponTrigger.triggerState = true;
		}

		public static void
		ProcessUpdateBarrelDirection( GameState gs, ulong actionId, ref MoveAction moveAction, ref InputAction inputAction, ulong charId, ref Transformation transform, ref Look look, ref CharacterSheetParams charSheetParams,
		ref BarrelDirection barrelDirection, ref SpreadState spreadState, ref ViewKickState viewKickState, ref GunKickState gunKickState )
		{
			// change gun height linearly
			var gunHeight = charSheetParams.avatarHeight - barrelDirection.gunHeight;
			var gunHeightMove = charSheetParams.avatarHeightChangeSpeed * TickDurationSec;
			// The gun height moves toward the avatar height by at most changeSpeed times the tick
			// length each tick, so a crouch change is smoothed rather than instant.
			gunHeight = MathHelper.Clamp(gunHeight, -gunHeightMove, gunHeightMove);
			barrelDirection.gunHeight += gunHeight;

			barrelDirection.prevGunDirection = barrelDirection.gunDirection;
			barrelDirection.prevGunPosition = barrelDirection.gunPosition;
			barrelDirection.observeTime = inputAction.observeTime;

			// Kicks and spread are stacked on top of the look direction: view kick first, then gun
			// kick, then spread.
			var dir  = Quaternion.Concatenate( viewKickState.rotation, look.dir );
			     dir = Quaternion.Concatenate( gunKickState.rotation, dir );
			     dir = Quaternion.Concatenate( spreadState.rotation, dir );

			barrelDirection.gunDirection = dir.Forward();

			barrelDirection.gunPosition = transform.position;
			barrelDirection.gunPosition.Y += barrelDirection.gunHeight;

			barrelDirection.mannequinAtGunPoint = moveAction.mannequinAtGunPoint;
			barrelDirection.hitBoxType = moveAction.hitBoxType;
		}

		public static void
		ProcessDamage( GameState gs, ulong damageID, ref Damage damage, ulong healthID, ref Health health )
		{
			// dead man is not killable
			if ( health.hp <= 0 ) {
				return;
			}

			int hp = damage.healthAmount;
			int ap = 0;
			// Regular damage is split by armourPenetration. That fraction goes to hp and the rest
			// to ap. With 40 damage and 0.75 penetration, hp takes 30 and ap takes 10.
			if ( damage.dmgType == Damage.DamageType.Shot ) {
				float dmg = (float)damage.absoluteDamage;
				hp = (int)( dmg * damage.armourPenetration );
				ap = (int)( dmg * (1.0f - damage.armourPenetration) );
			}
			else if ( damage.dmgType == Damage.DamageType.Explosion ) {
				hp = damage.absoluteDamage;
			}
			else if ( damage.dmgType == Damage.DamageType.Knife ) {
				// Knife damage is the larger of the absolute value and a percentage of max hp,
				// rounded. With 20% of 150 max hp that gives 30, so 30 is used against an absolute
				// 25.
				hp = Math.Max( damage.absoluteDamage, (int)( damage.relativeDamage * health.maxHp * 0.01 + 0.5f ) );
			}
			else if ( damage.dmgType == Damage.DamageType.Suicide )
			{
				// Suicide takes exactly the remaining hp, so hp reaches zero whatever healthAmount
				// holds.
				hp = health.hp;
			}

			// Armour damage beyond the armour left spills over into hp. With ap 10 against 4
			// armour, 6 moves to hp and armour drops to exactly zero.
			if ( ap > health.ap ) {
				int add = ap - health.ap;
				hp += add;
				ap -= add;
			}

			gs.Log.Trace( LogTag.GameState, "HP " + health.hp + "/" + health.ap + " " + damage.dmgType + " in the " + damage.hitBoxType + " by " + damage.attackerClient + " for " + hp + "/" + ap, damage.victimAvatar );
			health.hp -= hp;
			health.ap -= ap;
			health.lastDamageTime = gs.Time;
			if ( health.hp <= 0 )
			{
				gs.tables.death.Add( gs.tables.gameEntity.Next(),
				                     new Death
				                     {
					                     killerAvatar = damage.attackerAvatar,
					                     killerClient = damage.attackerClient,
					                     victim = damage.victimAvatar,
					                     itemId = damage.itemId,
					                     isHeadShot = ( damage.hitBoxType == HitBoxType.Head ) && ( damage.dmgType != Damage.DamageType.Explosion ),
					                     dmgType = damage.dmgType,   
				                     } );
				gs.Log.Trace(LogTag.GameState, "killed by " + damage.attackerClient, damage.victimAvatar);
			}
		}

		public static void
		ProcessDamageShock( GameState gs, ulong hitId, ref DamageShock damageShock, ulong charId, ref CharacterSheetParams charSheetParams )
		{
			// A start time of zero marks a fresh shock. Later hits do not restart a shock that is
			// already running, and it begins only after the defer interval.
			if ( damageShock.startTime == 0 )
			{
				damageShock.amount = charSheetParams.shockFrictionMultiplier;
				damageShock.startTime = gs.Time + ToTicksExtension.ToTicks( gs.ShockDeferItervalSec );
				damageShock.endTime = damageShock.startTime + ToTicksExtension.ToTicks( charSheetParams.shockDecayTime );
			}
		}

		public static void
		ProcessDamageShockCharacter0( GameState gs, ulong id, ref CharacterController c1 )
		{
			c1.shockSpeedDamping = 1.0f;
		}

		public static void
		ProcessSpawnZoneCreated( GameState gs2, ulong zoneId, ref SpawnZone zone )
		{
			zone.occupied = true;
		}

		public static void
		ProcessAllowRespawn( GameState gs, ulong clientID, ref AllowRespawn allow )
		{
			gs.tables.respawnAvatar.AddReplace( clientID );
		}

		public static void
		ProcessRespawnAllowed( GameState gs, ulong tmpId, ref ES.EmptyIdComponent tmp, ulong clientID, ref AllowRespawn allow )
		{
			gs.tables.respawnAvatar.AddReplace( clientID );
		}

		ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<Death>.
		Entity2JoinTo1By1<GameStateTables>.E2Components1c<Avatar>.
		Entity3JoinTo2By1<MatchStateTables>.E3Components2cc<ClientScore,ClientMetaData>.Prepared
		queryDeath;
		ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<Death>.
		Entity2JoinTo1By1<GameStateTables>.E2Components2cc<CharacterState,Avatar>.
		Entity3JoinTo2By2<MatchStateTables>.E3Components3ccc<ClientScore,ClientScore,ClientMetaData>.
		Entity4JoinTo2By2<MatchStateTables>.E4Components1c<TeamScore>.Prepared
		queryKiller;
		ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<Attack>.Prepared
		queryAttack;
		ES.Query.Entity1JoinTo0By0<UserTables>.E1Components1f<Equipped>.
		Entity2JoinTo1By1<UserTables>.E2Components1c<Possession>.
		Entity3JoinTo2By1<ES.IdTables>.E3Components1c<ES.EmptyIdComponent>.Prepared
		queryWeapon;

		ES.IdTables tmpIdList;

		System.Action<GameState>[]
		grantProcessors;

		public void
		ProcessDeaths( GameState gamestate )
		{
			if ( !IsScoringEnabled( gamestate ) )
			{
				return;
			}

			var scoring = gamestate.matchState.scoringSettings.GetCopy( 1 );
			var now = gamestate.Time;
			var defaultEndTime = now + 60;
			var multiKillEndTime = now + 150;

			// The grant processors run before the death queries so the death rows are ready first.
			foreach ( var processor in grantProcessors )
			{
				processor( gamestate );
			}

			Avatar victimAvatar = default(Avatar);
			queryDeath.Exec<GameState>( gamestate, gamestate.tables, gamestate.tables, gamestate.matchState,
			                            ( GameState gs, ulong deathID, ref Death death, ulong victimID, ref Avatar avatar, ulong clientID, ref ClientScore liveScore, ref ClientMetaData metaData ) =>
			                            {
				                            // A death resets the victim's kill streak and stops
				                            // its playing-time clock. The int.MaxValue values mark
				                            // it as inactive until the next spawn.
				                            metaData.killSequence = 0;
				                            metaData.killSequenceEndTime = int.MaxValue;

				                            liveScore.playingTime = now - metaData.startPlayingTime;
				                            metaData.startPlayingTime = int.MaxValue;
				                            gs.pendingAchievements.awardedClient.FindAndAssign<ulong,int>( ad.ly.SetAwardedClientEndTime, clientID, now );

				                            liveScore.deaths++;
				                            // A death with no kills so far counts as an innocent
				                            // death.
				                            if ( liveScore.kills == 0 )
				                            {
					                            metaData.innocentDeaths++;
				                            }

				                            Qte qte = default( Qte );
				                            // This is a QTE death when the killer has a QTE that
				                            // is no longer active.
				                            if (gs.tables.qte.TryGetCopy(death.killerAvatar, ref qte) && (qte.stage != Qte.Stage.Fight))
				                            {
					                            liveScore.qteDeaths++;
				                            }
			                            } );

			queryKiller.Exec<GameState>( gamestate, gamestate.tables, gamestate.tables, gamestate.matchState, gamestate.matchState,
				(GameState gs, ulong deathID, ref Death death, ulong killerID, ref CharacterState charState, ref Avatar killerAvatar, ulong killerClientID, ref ClientScore killerLiveScore, ref ClientScore killerTotalScore, ref ClientMetaData killerMetaData, ulong killerTeamID, ref TeamScore killerTeamScore) =>
				{
					var victimAvatar = new Avatar();
					var victimID = death.victim;
					var id = 0ul;
					var isVictimAvatar = tables.avatar.TryGetCopy(death.victim, ref victimAvatar);

					// A self-kill only yields a suicide achievement. It skips scoring and every
					// other achievement, and it also skips clearing the victim's attack records at
					// the end.
					if (killerID == death.victim)
					{
						id = pendingAchievements.achievmentEntity.Next();

						pendingAchievements.awardedClient.Add(id, new AwardedClient
						{
							client = killerAvatar.client,
							endTime = defaultEndTime
						});

						pendingAchievements.suicide.Add(id);

						return;
					}
					else
					{
						if (death.isHeadShot)
						{
							id = pendingAchievements.achievmentEntity.Next();

							pendingAchievements.awardedClient.Add(id, new AwardedClient
							{
								client = killerAvatar.client,
								endTime = defaultEndTime
							});                            

							var lastHeadShot = new LastHeadShotTime();

							// A second headshot within the window gives a double headshot and
							// consumes the stored time. The next headshot then starts a new pair
							// instead of chaining.
							if (tables.lastHeadShotTime.TryGetCopy(killerID, ref lastHeadShot))
							{
								pendingAchievements.doubleHeadShot.Add(id);

								tables.lastHeadShotTime.Delete(killerID);
							}
							else
							{
								pendingAchievements.headShot.Add(id);

								tables.lastHeadShotTime.Add(killerID, new LastHeadShotTime { time = now });
							}
						}

						// Scores and most achievements apply only when the victim is an avatar.
						// Any other victim takes the zombie branch.
						if (isVictimAvatar)
						{
							// Calculate reward
							killerLiveScore.score += scoring.personalRewardForAvatar;

							var newKillerScore = killerTotalScore.score + killerLiveScore.score;

							// The team's best-player score tracks the killer's total-plus-live
							// score after this kill's reward.
							killerTeamScore.bestManScore = Math.Max(killerTeamScore.bestManScore, newKillerScore);

							killerTeamScore.score += scoring.teamRewardForAvatar;

							// Calculate achievements

							var killerTransformation = tables.transformation.GetCopy(killerID);
							var victimTransformation = tables.transformation.GetCopy(death.victim);
							var isRegularDamage = death.dmgType == Damage.DamageType.Shot;

							// Crouch kill
							if (charState.body == CharacterState.Body.Crouch && isRegularDamage)
							{
								killerLiveScore.crouchKills++;
							}

							// Aim kill
							if (charState.aim == CharacterState.Aim.Aim && isRegularDamage)
							{
								killerLiveScore.aimKills++;
							}

							// Jump kill
							if (charState.ground == CharacterState.Ground.off && isRegularDamage)
							{
								id = pendingAchievements.achievmentEntity.Next();

								pendingAchievements.awardedClient.Add(id, new AwardedClient
								{
									client = killerAvatar.client,
									endTime = defaultEndTime
								});

								pendingAchievements.jumpkill.Add(id);
							}

							// Multikill
							if (killerMetaData.killSequenceEndTime > now)
							{
								killerMetaData.killSequence++;
							}
							else
							{
								killerMetaData.killSequence = 1;
							}

							if (killerMetaData.killSequence > 1)
							{
								id = pendingAchievements.achievmentEntity.Next();

								pendingAchievements.awardedClient.Add(id, new AwardedClient
								{
									client = killerAvatar.client,
									endTime = defaultEndTime
								});

								switch (killerMetaData.killSequence)
								{
									case 2: pendingAchievements.doubleKill.Add(id); break;
									case 3: pendingAchievements.tripleKill.Add(id); break;
									case 4: pendingAchievements.quadrupleKill.Add(id); break;
									// Five or more kills in a sequence all fall under the generic
									// multikill.
									default: pendingAchievements.multiKill.Add(id); break;
								}
							}

							killerMetaData.killSequenceEndTime = multiKillEndTime;

							// Backstab kill
							var killerDir = killerTransformation.rotation.Forward();
							var victimDir = victimTransformation.rotation.Forward();
							var backstabRayThreshold = 0f;

							// When both characters face the same way, the dot product is above 0,
							// meaning the killer was behind the victim. Knife kills count here
							// too, unlike the other bullet-only checks.
							if (Vector3.Dot(killerDir, victimDir) > backstabRayThreshold)
							{
								if (death.dmgType == Damage.DamageType.Shot ||
									death.dmgType == Damage.DamageType.Knife)
								{
									killerLiveScore.backStabs++;

									id = pendingAchievements.achievmentEntity.Next();

									pendingAchievements.awardedClient.Add(id, new AwardedClient
									{
										client = killerAvatar.client,
										endTime = defaultEndTime
									});

									pendingAchievements.backStab.Add(id);
								}
							}

							// Far kill
							var distance = (killerTransformation.position - victimTransformation.position);
							var farKillThreshold = 30f;

							// Squared lengths are compared to avoid a square root. A threshold of
							// 30 units becomes 900.
							if (distance.LengthSquared() >= farKillThreshold * farKillThreshold && isRegularDamage)
							{
								id = pendingAchievements.achievmentEntity.Next();

								pendingAchievements.awardedClient.Add(id, new AwardedClient
								{
									client = killerAvatar.client,
									endTime = defaultEndTime
								});

								pendingAchievements.farKill.Add(id);
							}

							// First kill
							var commonKillCount = new CommonKillCount();

							// Entity 1 holds the single match-wide kill counter. If it is missing
							// or zero, this is the match's first avatar kill.
							if (!tables.commonKillCount.TryGetCopy(1, ref commonKillCount) || commonKillCount.kills == 0)
							{
								id = pendingAchievements.achievmentEntity.Next();

								pendingAchievements.awardedClient.Add(id, new AwardedClient
								{
									client = killerAvatar.client,
									endTime = defaultEndTime
								});

								pendingAchievements.firstKill.Add(id);
							}

							commonKillCount.kills++;
							tables.commonKillCount.AddReplace(1, commonKillCount);

							// Rescue steam
							var rescues = killerLiveScore.rescues;
							var rescuedTeam = killerLiveScore.rescuedTeam;

							// Walks the outstanding attacks on or by the victim. Other players who
							// attacked the victim get an assist and have their rescue streak
							// reset. Attacks the victim made on players other than the killer
							// count as rescues for the killer.
							queryAttack.Exec(this, tables, (GameState gs2, ulong attackID, ref Attack attack) =>
							{
								if (attack.victim == victimID && 
									attack.attacker != killerID)
								{
									id = pendingAchievements.achievmentEntity.Next();

									var avatar = new Avatar();

									if (gs2.tables.avatar.TryGetCopy(attack.attacker, ref avatar))
									{
										pendingAchievements.awardedClient.Add(id, new AwardedClient
										{
											client = avatar.client,
											endTime = defaultEndTime
										});

										pendingAchievements.assistKill.Add(id);

										gs2.matchState.liveScore.Assign(avatar.client, (ref ClientScore c, int i) =>
										{
											c.rescues = 0;
										}, 0);
									}
								}
								else if (attack.attacker == victimID && 
									attack.victim != killerID)
								{
									rescues++;
									id = pendingAchievements.achievmentEntity.Next();

									pendingAchievements.awardedClient.Add(id, new AwardedClient
									{
										client = killerClientID,
										endTime = defaultEndTime
									});

									pendingAchievements.rescueKill.Add(id);

									// The rescuer achievement fires exactly when the streak
									// reaches 3, not again at 4 or more.
									if (rescues == 3)
									{
										id = pendingAchievements.achievmentEntity.Next();

										pendingAchievements.awardedClient.Add(id, new AwardedClient
										{
											client = killerClientID,
											endTime = defaultEndTime
										});

										pendingAchievements.rescuer.Add(id);
									}

									var victimAvatarOfAttacker = new Avatar();

									if (gs2.tables.avatar.TryGetCopy(attack.victim, ref victimAvatarOfAttacker))
									{
										var rescuedClient = new Client();

										if (gs2.tables.client.TryGetCopy(victimAvatarOfAttacker.client, ref rescuedClient))
										{
											rescuedTeam |= rescuedClient.mask;
										}
									}
								}
							});

							// The lambda counted into locals, so the results are written back to
							// the killer's score afterward.
							killerLiveScore.rescues = rescues;
							killerLiveScore.rescuedTeam = rescuedTeam;

							// Eliminate the last enemy of the team achievement
							var victimTeamID = killerTeamID ^ 3;
							var victimTeamComponent = matchState.team.GetCopy(victimTeamID);
							var victimTeamMask = victimTeamComponent.mask;
							var victimPrimaryWeapon = 0ul;

							var victimClient = new Client();

							if (tables.client.TryGetCopy(victimAvatar.client, ref victimClient))
							{
								var victimMask = victimClient.mask;
								var killerAvatarClientID = killerAvatar.client;
								// There is one KilledEnemy row per killer and victim mask. A zero
								// result means there is none yet, so a new id is allocated. Each
								// row expires 60 seconds after the latest kill.
								var killedEnemy = tables.killedEnemy.First((KilledEnemy c) =>
									c.killerClient == killerAvatarClientID && c.enemyMask == victimMask);

								if (killedEnemy == 0)
								{
									killedEnemy = tables.killedEnemyEntity.Next();
								}

								tables.killedEnemy.AddReplace(killedEnemy, new KilledEnemy
								{
									killerClient = killerAvatar.client,
									enemyTeam = victimTeamID,
									enemyMask = victimMask,
									endTime = now + 60.ToTicks()
								});

								killerLiveScore.killedEnemyTeam |= victimMask;

								tmpIdList.Clear();
								tmpIdList.ids.Add(victimClient.user);
								queryWeapon.Exec(gs, gs.profiles, gs.profiles, tmpIdList, (GameState gs2, ulong equippedID, ref Equipped equipped, ulong possessionID, ref Possession possession, ulong accountID, ref ES.EmptyIdComponent empty) =>
								{
									victimPrimaryWeapon = possession.item;
								});
							}

							// Combines the masks of every enemy this killer has killed recently.
							// If they equal the whole enemy team's mask, the team was wiped within
							// the window, and the killer's rows are cleared so the wipe can
							// repeat.
							var killedEnemyMask = tables.killedEnemy.FoldLeft(0, ad.ly.CollectKilledEnemyMask, killerClientID);

							if (victimTeamMask == killedEnemyMask)
							{
								tables.killedEnemy.RemoveAll((KilledEnemy c) => c.killerClient == killerClientID);

								id = pendingAchievements.achievmentEntity.Next();

								pendingAchievements.awardedClient.Add(id, new AwardedClient
								{
									client = killerAvatar.client,
									endTime = defaultEndTime
								});

								pendingAchievements.teamKill.Add(id);
							}

							// This is the lifetime version, tracked in the live score. Setting it
							// to -1 sets every bit, so the equality check cannot fire again until
							// the value is changed elsewhere.
							if (killerLiveScore.killedEnemyTeam == victimTeamMask)
							{
								killerLiveScore.killedEnemyTeam = -1;

								id = pendingAchievements.achievmentEntity.Next();

								pendingAchievements.awardedClient.Add(id, new AwardedClient
								{
									client = killerAvatar.client,
									endTime = defaultEndTime
								});

								pendingAchievements.teamKillForLife.Add(id);
							}

							// Comeback
							if (killerMetaData.innocentDeaths > 1)
							{
								id = pendingAchievements.achievmentEntity.Next();

								pendingAchievements.awardedClient.Add(id, new AwardedClient
								{
									client = killerAvatar.client,
									endTime = defaultEndTime
								});

								pendingAchievements.comeBack.Add(id);
							}

							killerMetaData.innocentDeaths = 0;

							// Revenge
							var lastKiller = new LastKiller();

							// Revenge applies when the victim was the last one to kill this
							// killer. The victim's own record is then overwritten so the killer
							// becomes their last killer.
							if (tables.lastKiller.TryGetCopy(killerAvatar.client, ref lastKiller) &&
								lastKiller.killer == victimAvatar.client)
							{
								id = pendingAchievements.achievmentEntity.Next();
								pendingAchievements.awardedClient.Add(id, new AwardedClient
								{
									client = killerAvatar.client,
									endTime = defaultEndTime
								});
								pendingAchievements.revenge.Add(id);

								tables.lastKiller.Delete(killerAvatar.client);
							}

							tables.lastKiller.AddReplace(victimAvatar.client, new LastKiller {
								killer = killerAvatar.client
							});

							// Kill achievement
							{
								id = pendingAchievements.achievmentEntity.Next();

								pendingAchievements.awardedClient.Add(id, new AwardedClient
								{
									client = killerAvatar.client,
									endTime = defaultEndTime
								});

								pendingAchievements.kill.Add(id, new Kill
								{
									victimPrimaryWeapon = victimPrimaryWeapon,
									index = killerTotalScore.kills + killerLiveScore.kills
								});

								killerLiveScore.kills++;
							}
						}
						else
						{
							killerLiveScore.score += scoring.personalRewardForZombie;

							var newKillerScore = killerTotalScore.score + killerLiveScore.score;

							killerTeamScore.bestManScore = Math.Max(killerTeamScore.bestManScore, newKillerScore);

							killerTeamScore.score += scoring.teamRewardForZombie;
							killerLiveScore.zombieKills++;

							// 5 kills of zombies
							if (killerLiveScore.zombieKills == 5)
							{
								id = pendingAchievements.achievmentEntity.Next();

								pendingAchievements.awardedClient.Add(id, new AwardedClient
								{
									client = killerAvatar.client,
									endTime = defaultEndTime
								});

								pendingAchievements.zombieKill.Add(id);
							}

							// Downed
							var qte = new Qte();

							if (tables.qte.TryGetCopy(death.victim, ref qte) && qte.stage != Qte.Stage.None)
							{
								killerLiveScore.qteKills++;
							}
						}
					}

					// The victim's incoming attack records are spent once the death has been
					// handled.
					tables.attack.RemoveAll((Attack c) => c.victim == victimID);
				});

#if REPEATED_COPY
			// Head-shot times older than 3 ticks are dropped. Kills already recorded in death info
			// are removed from killedEnemy, and attacks with neither attacker nor target are
			// removed.
			gamestate.tables.lastHeadShotTime.RemoveAll( c => ( now - c.time ) > 3 );
			gamestate.tables.killedEnemy.RemoveAll( kee => gamestate.tables.deathInfo.Has( kee.death ) );
			gamestate.tables.attack.RemoveAll( a => a.attacker == 0 && a.target == 0 );
#else
			// Headshot pairing times out 3.5 seconds after the first headshot.
			tables.lastHeadShotTime.RemoveAll((LastHeadShotTime c) => c.time + 3.5f.ToTicks() <= now);
			tables.killedEnemy.RemoveAll((KilledEnemy c) => c.endTime <= now);
			tables.attack.RemoveAll((Attack c) => c.time <= now);
#endif
		}
	}
}
