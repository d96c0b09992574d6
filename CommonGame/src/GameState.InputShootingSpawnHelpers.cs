using ES;
using static ES.Query;
using BEPUutilities;
using System;
using Common.Game.Physics;
using Common;
using BEPUphysics;
using Common.Game.Input;
using System.Linq;
using Common.Game;

namespace Common.Game
{
	/// <summary>
	/// Class used to describe the state of the game.
	/// </summary>
	public partial class GameState
	{
		private sealed partial class InputProcessor
		{
			internal void ProcessInputInternal(GameState gamestate, Commands.Command command2, Buttons prevButtons2)
			{
				int now = gamestate.Time;
				// Only a live command stamped with the current tick is processed, and at most once
				// per tick.
				if (command2.time != now || !command2.alive)
				{
					return;
				}
				ulong avatarID = 0;
				for (int avatarIndex = 0; avatarIndex < gamestate.tables.avatar.count; ++avatarIndex)
				{
					if (gamestate.tables.avatar.data[avatarIndex].client == command2.client)
					{
						avatarID = gamestate.tables.avatar.ids[avatarIndex];
						break;
					}
				}
				// A client with no avatar has nothing to act on.
				if (avatarID == 0)
				{
					return;
				}
				tmpIdList.ids.Clear();
				tmpIdList.ids.Add(avatarID);

				var packet = new _InputActionsInternal {
					gs = gamestate,
					command = command2,
					prevButtons = prevButtons2,
				};

				Avatar avatar = default(Avatar);
				Transformation tr = default(Transformation);
				// Within five ticks of spawning, the only action queued is a standing-still move
				// facing the current yaw; all other input is dropped.
				if (gamestate.tables.avatar.TryGetCopy(avatarID, ref avatar) &&
						gamestate.Time - avatar.spawnTime <= 5 &&
						gamestate.tables.transformation.TryGetCopy(avatarID, ref tr)) {
					// while in spawn shield - prohibit firing and reloading and moving
					ulong time = gamestate.NewInputAction(command2.observeTime, avatarID);
					gamestate.inputActions.moveAction.Add(time, new MoveAction {
						pitch = 0f, yaw = tr.rotationAngle, jump = false, wishDirection = Vector2.Zero, mannequinAtGunPoint = 0,
						hitBoxType = HitBoxType.Head
					});
				} else {
					var handler = new CharacterInputHandler {
						owner = this,
						gamestate = gamestate,
						now = now,
					};
					query.Exec(packet,
						tmpIdList,
						gamestate.tables,
						gamestate.tables,
						handler.ProcessCharacterInput);
				}
			}
		}

		private sealed class CharacterInputHandler
		{
			public int now;
			public GameState gamestate;
			public InputProcessor owner;

			internal void ProcessCharacterInput(_InputActionsInternal packet, ulong tmpId, ref EmptyIdComponent tmp, ulong avatarID, ref CharacterController charController, ref CharacterState charState, ref ShootCooldown shootCooldown, ref CharacterSheetParams charSheetParams, ref CurrentWeapon currentWeapon, ulong weaponID, ref Weapon weapon, ref WeaponAmmo ammo, ref Reloading reloading, ref ChangingWeapon changingWeapon)
			{
				GameState gs = packet.gs;
				Commands.Command command = packet.command;
				Buttons prevButtons = packet.prevButtons;
				InputActionTables actions = gs.inputActions;
				CharacterState.Move move = charState.move;
				CharacterState.Body body = charState.body;
				CharacterState.Aim aim = charState.aim;
				bool jump = false;
				bool isReloading = reloading.state != Reloading.State.Inactive;
				bool isChangingWeapon = changingWeapon.state != ChangingWeapon.State.Inactive;
				bool shootPressed = (command.buttons & Buttons.Shoot) != 0;
				bool inQte = gs.tables.qteFight.Exists(avatarID) || gs.tables.qteResult.Exists(avatarID);
				bool knifeActive = gs.tables.knifeState.GetCopy(avatarID).state == KnifeState.State.Active;
				bool wantsMove = command.moveVector.LengthSquared() > 0f;
				// Toggles fire only on the press edge (held now, not held last tick), so holding a
				// button acts once.
				bool crouchToggle = (command.buttons & Buttons.Crouch) != 0 && (prevButtons & Buttons.Crouch) == 0;
				bool runRequested = (command.buttons & Buttons.Run) != 0 && move != CharacterState.Move.Run && aim != CharacterState.Aim.Aim && !isReloading;
				bool jumpToggle = (command.buttons & Buttons.Jump) != 0 && (prevButtons & Buttons.Jump) == 0;
				bool aimToggle = (command.buttons & Buttons.Aim) != 0 && (prevButtons & Buttons.Aim) == 0;
				bool reloadToggle = (command.buttons & Buttons.Reload) != 0 && (prevButtons & Buttons.Reload) == 0;
				bool changeWeaponToggle = (command.buttons & Buttons.ChangeWeapon) != 0 && (prevButtons & Buttons.ChangeWeapon) == 0;
				bool consumeToggle0 = (command.buttons & Buttons.Consume0) != 0 && (prevButtons & Buttons.Consume0) == 0;
				bool consumeToggle1 = (command.buttons & Buttons.Consume1) != 0 && (prevButtons & Buttons.Consume1) == 0;
				bool knifeToggle = (command.buttons & Buttons.Knife) != 0 && (prevButtons & Buttons.Knife) == 0;
				bool pickup = (command.buttons & Buttons.Pickup) != 0;

				// During a quick-time fight or its result, movement and most actions are
				// suppressed; shooting is gated separately below.
				wantsMove &= !inQte;
				crouchToggle &= !inQte;
				runRequested &= !inQte;
				jumpToggle &= !inQte;
				aimToggle &= !inQte;
				reloadToggle &= !inQte && !knifeActive;
				changeWeaponToggle &= !inQte && !knifeActive;
				knifeToggle &= !inQte && !knifeActive;
				pickup &= !inQte && !knifeActive;

				bool canShoot = now >= weapon.nextShotMoment && !knifeActive;
				// Only weapons that reload one round at a time let aiming or firing cancel a
				// reload, and then only once a shot is allowed.
				bool canInterruptReload = canShoot && charSheetParams.reloadOneByOne > 0f;

				Vector2 wishDirection = command.moveVector;
				float wishLength = wishDirection.Length();
				// Inputs longer than 1 are clamped to unit length; shorter ones keep their size
				// for partial movement.
				if (wishLength > 1f)
				{
					wishDirection.Normalize();
				}

				if (charState.body == CharacterState.Body.Stand)
				{
					if (crouchToggle)
					{
						body = CharacterState.Body.Crouch;
					}
				}
				else if (charController.canStand)
				{
					// Leaving crouch needs room to stand; a quick-time fight always forces
					// standing when possible.
					if (crouchToggle || jumpToggle || (wantsMove && runRequested) || inQte)
					{
						body = CharacterState.Body.Stand;
					}
				}

				// runTrigger latches a run press so it can start a run on a later tick once the
				// Walk conditions are met; it clears when Run is released.
				if ((command.buttons & Buttons.Run) != 0 && move != CharacterState.Move.Run && aim != CharacterState.Aim.Aim && !isReloading)
				{
					charState.runTrigger = true;
				}
				if ((command.buttons & Buttons.Run) == 0 && (prevButtons & Buttons.Run) != 0)
				{
					charState.runTrigger = false;
				}
				charState.holdBreathTrigger = (command.buttons & Buttons.HoldBreath) != 0;

				switch (charState.move)
				{
					case CharacterState.Move.Idle:
						if (wantsMove)
						{
							move = CharacterState.Move.Walk;
						}
						break;
					case CharacterState.Move.Walk:
						if (wantsMove)
						{
							Endurance endurance = gs.tables.endurance.GetCopy(avatarID);
							// Running requires forward input (positive Y), no burst or shooting,
							// enough endurance, and room to stand.
							if (!weapon.isBurst && !shootPressed && wishDirection.Y > 0f && endurance.endurance >= charSheetParams.enduranceRequiredToRun && (charController.canStand || charState.body == CharacterState.Body.Stand))
							{
								if (charState.runTrigger)
								{
									move = CharacterState.Move.Run;
									charState.runTrigger = false;
								}
								else if (jumpToggle && (command.buttons & Buttons.Run) != 0)
								{
									move = CharacterState.Move.Run;
								}
							}
						}
						else
						{
							move = CharacterState.Move.Idle;
						}
						break;
					case CharacterState.Move.Run:
						if (wantsMove)
						{
							if (jumpToggle)
							{
								move = CharacterState.Move.Walk;
								charState.runTrigger = (command.buttons & Buttons.Run) != 0;
							}
							else if (runRequested || crouchToggle || aimToggle || shootPressed || reloadToggle || wishDirection.Y <= 0f || changeWeaponToggle)
							{
								move = CharacterState.Move.Walk;
								charState.runTrigger = false;
							}
						}
						else
						{
							move = CharacterState.Move.Idle;
							charState.runTrigger = false;
						}
						break;
				}

				// Counts as running if either the old or the new move state is Run, so aim drops
				// in the same tick a run starts.
				bool running = move == CharacterState.Move.Run || charState.move == CharacterState.Move.Run;
				bool switchToOtherWeapon = false;
				// With both clip and reserve empty, trying to fire switches to the other slot's
				// weapon if that one still has ammo.
				if (ammo.ammoInClip == 0 && ammo.ammoInInventory == 0 && !isChangingWeapon)
				{
					if (shootPressed || weapon.isBurst)
					{
						EquippedItem equippedWeapon = default(EquippedItem);
						if (gs.tables.equippedItem.TryGetCopy(weaponID, ref equippedWeapon))
						{
							EquipmentSlot anotherWeaponSlot = equippedWeapon.slot == EquipmentSlot.PrimaryWeapon ? EquipmentSlot.SecondaryWeapon : EquipmentSlot.PrimaryWeapon;
							// A result of 0 means no weapon is in the other slot.
							ulong otherWeaponID = gs.tables.equippedItem.First(item => item.avatar == avatarID && item.slot == anotherWeaponSlot);
							if (otherWeaponID > 0)
							{
								WeaponAmmo otherAmmo = default(WeaponAmmo);
								if (gs.tables.weaponAmmo.TryGetCopy(otherWeaponID, ref otherAmmo))
								{
									switchToOtherWeapon = otherAmmo.ammoInClip > 0 || otherAmmo.ammoInInventory != 0;
								}
							}
						}
					}
				}

				if (aim == CharacterState.Aim.Hip)
				{
					if (aimToggle && (!isReloading || canInterruptReload))
					{
						aim = CharacterState.Aim.Aim;
					}
				}
				else if (aimToggle || running || isReloading || changeWeaponToggle || switchToOtherWeapon || inQte)
				{
					aim = CharacterState.Aim.Hip;
				}

				if (!inQte)
				{
					if (jumpToggle)
					{
						JumpCooldown jumpCooldown = gs.tables.jumpCooldown.GetCopy(avatarID);
						jump = charState.body == CharacterState.Body.Stand && jumpCooldown.power >= charSheetParams.jumpCDMinToJump;
					}
					if (canShoot && shootPressed && !isReloading && !isChangingWeapon && shootCooldown.value >= 1f && !knifeActive)
					{
						ulong shotTime = gs.NewInputAction(command.observeTime, avatarID);
						actions.shotAction.Add(shotTime);
					}
					// An empty clip reloads by itself unless the character is running.
					if ((reloadToggle && !shootPressed) || (ammo.ammoInClip == 0 && charState.move != CharacterState.Move.Run))
					{
						if (!isReloading && !isChangingWeapon && ammo.ammoInInventory > 0 && ammo.ammoInClip < charSheetParams.weaponAmmoInClip)
						{
							ulong reloadTime = gs.NewInputAction(command.observeTime, avatarID);
							actions.startReloadingWeapon.Add(reloadTime);
						}
					}
					if ((changeWeaponToggle && !shootPressed && !weapon.isBurst) || switchToOtherWeapon)
					{
						ulong changeTime = gs.NewInputAction(command.observeTime, avatarID);
						actions.startChangingWeapon.Add(changeTime);
					}
					if (consumeToggle0 || consumeToggle1)
					{
						Vector3 avatarPosition = gs.tables.transformation.GetCopy(avatarID).position;
						gs.tables.look.GetCopy(avatarID);
						float mineMinDamage = charSheetParams.mineMinDamage;
						float mineMaxDamage = charSheetParams.mineMaxDamage;
						float mineMinDamageDistance = charSheetParams.mineMinDamageDistance;
						float mineMaxDamageDistance = charSheetParams.mineMaxDamageDistance;
						int explosionDelay = ToTicksExtension.ToTicks(charSheetParams.mineExplosionDelay);
						owner.queryMine.Exec(gamestate, gs.tables, owner.tmpIdList, gs.items,
							(GameState gs2, ulong equippedItemID, ref MineBag mineBag, ref EquippedItem equipped, ulong aID, ref EmptyIdComponent empty, ulong mineID, ref Common.Mine mine) =>
							{
								if (mineBag.amount > 0)
								{
									if ((consumeToggle0 && equipped.slot == EquipmentSlot.Consumable0) || (consumeToggle1 && equipped.slot == EquipmentSlot.Consumable1))
									{
										// Each consumable takes a fresh entity id and spends one
										// from its bag; only a bag in the slot whose button was
										// pressed is used.
										gs2.inputActions.placeMine.Add(gs2.tables.gameEntity.Next(), new PlaceMine {
											owner = avatarID,
											position = avatarPosition,
											minDamage = mineMinDamage,
											maxDamage = mineMaxDamage,
											detectionRangeSq = mine.detectionRange * mine.detectionRange,
											minDamageDistance = mineMinDamageDistance,
											maxDamageDistance = mineMaxDamageDistance,
											activationTime = gs2.Time + ToTicksExtension.ToTicks(mine.activationTime),
											explosionDelay = explosionDelay,
											item = equipped.item
										});
										mineBag.amount--;
									}
								}
							});
						float beaconDetectionRangeSq = charSheetParams.beaconDetectionRange * charSheetParams.beaconDetectionRange;
						owner.queryBeacon.Exec(gamestate, gs.tables, owner.tmpIdList, gs.items,
							(GameState gs2, ulong equippedItemID, ref BeaconBag beaconBag, ref EquippedItem equipped, ulong aID, ref EmptyIdComponent empty, ulong beaconID, ref Common.Beacon beacon) =>
							{
								if (beaconBag.amount > 0)
								{
									if ((consumeToggle0 && equipped.slot == EquipmentSlot.Consumable0) || (consumeToggle1 && equipped.slot == EquipmentSlot.Consumable1))
									{
										gs2.inputActions.placeBeacon.Add(gs2.tables.gameEntity.Next(), new PlaceBeacon {
											owner = avatarID,
											position = avatarPosition,
											detectionRangeSq = beaconDetectionRangeSq
										});
										beaconBag.amount--;
									}
								}
							});
						owner.queryGrenade.Exec(gamestate, gs.tables, owner.tmpIdList, gs.items,
							(GameState gs2, ulong equippedItemID, ref GrenadeBag grenadeBag, ref EquippedItem equipped, ulong aID, ref EmptyIdComponent empty, ulong grenadeID, ref Common.Grenade grenade) =>
							{
								if (grenadeBag.amount > 0)
								{
									if ((consumeToggle0 && equipped.slot == EquipmentSlot.Consumable0) || (consumeToggle1 && equipped.slot == EquipmentSlot.Consumable1))
									{
										gs2.inputActions.throwGrenade.Add(gs2.tables.gameEntity.Next(), new ThrowGrenade {
											owner = avatarID,
											itemId = equipped.item,
											explosionTime = grenade.activationTime
										});
										grenadeBag.amount--;
									}
								}
							});
					}
					if (knifeToggle)
					{
						ulong knifeTime = gs.NewInputAction(command.observeTime, avatarID);
						actions.knifeAction.Add(knifeTime);
					}
					if (pickup)
					{
						ulong pickupTime = gs.NewInputAction(command.observeTime, avatarID);
						actions.takeDropAction.Add(pickupTime);
					}
				}

				if (isReloading)
				{
					// A reload in progress is cancelled by switching weapons, running, a
					// quick-time fight, the knife, or aiming or firing when interruption is
					// allowed.
					if (changeWeaponToggle || running || (canInterruptReload && (aimToggle || shootPressed)) || inQte || knifeActive)
					{
						ulong cancelTime = gs.NewInputAction(command.observeTime, avatarID);
						actions.cancelReloadingWeapon.Add(cancelTime);
					}
				}

				// A move action is queued every processed tick, even without movement, so look
				// angles and hit data always arrive.
				ulong moveTime = gs.NewInputAction(command.observeTime, avatarID);
				actions.moveAction.Add(moveTime, new MoveAction {
					pitch = command.pitch,
					yaw = command.yaw,
					jump = jump,
					wishDirection = wishDirection,
					mannequinAtGunPoint = command.hitMannequinID,
					hitBoxType = command.hitBoxType
				});
				if ((command.buttons & Buttons.Qte) != 0)
				{
					actions.qteAction.Add(avatarID);
				}
				// State changes are queued only when something changed, compared with the state at
				// the start of the tick.
				if (charState.move != move)
				{
					ulong moveStateTime = gs.NewInputAction(command.observeTime, avatarID);
					actions.changeMoveState.Add(moveStateTime, new ChangeMoveState { state = move });
				}
				if (charState.body != body)
				{
					ulong bodyStateTime = gs.NewInputAction(command.observeTime, avatarID);
					actions.changeBodyState.Add(bodyStateTime, new ChangeBodyState { state = body });
				}
				if (charState.aim != aim)
				{
					ulong aimStateTime = gs.NewInputAction(command.observeTime, avatarID);
					actions.changeAimState.Add(aimStateTime, new ChangeAimState { state = aim });
				}
				if ((command.buttons & Buttons.Suicide) != 0)
				{
					ulong suicideTime = gs.NewInputAction(command.observeTime, avatarID);
					actions.suicide.Add(suicideTime, new Suicide { suicider = avatarID });
				}
			}
		}

		private sealed class ShootingSimulation
		{
			public int time;

			internal void SimulateShooting(GameState gs, ulong charId, ref CharacterSheetParams charSheetParams, ref BarrelDirection barrelDirection, ref RNGState rngState, ref Endurance endurance, ref CurrentWeapon currentWeapon, ulong weaponId, ref Weapon weapon, ref WeaponTrigger trigger, ref WeaponAmmo ammo, ref EquippedItem equippedItem)
			{
				bool burstFire = charSheetParams.weaponFireBurstInterval > 0f;
				bool firing = false;
				if (!burstFire)
				{
					if (trigger.triggerState)
					{
						if (!trigger.prevTriggerState)
						{
							// On a fresh trigger press the schedule restarts at the current tick,
							// so time spent idle does not build up a backlog of shots for the
							// catch-up loop.
							weapon.nextShotMoment = time;
						}
						firing = true;
					}
				}
				else if (weapon.isBurst)
				{
					firing = true;
				}
				else if (weapon.timeOfNextBurst <= time && trigger.triggerState && !trigger.prevTriggerState)
				{
					weapon.isBurst = true;
					weapon.nextShotNumberInFireBurst = 0;
					weapon.nextShotMoment = time;
					firing = true;
				}
				if (!firing)
				{
					return;
				}

				// Shot spacing in ticks for a rate given per minute: at 600 rounds per minute this
				// is a tenth of the ticks in one second, kept as a float so fractional intervals
				// carry over between shots.
				float shotInterval = ToTicksExtension.ToFloatTicks(60f) / charSheetParams.weaponFireRate;
				ulong shotEffectId = 0;
				// Catches up on every shot due by this tick, so one tick can fire several shots
				// when the interval is shorter than a tick; each pass spends one round and
				// advances nextShotMoment, and the loop leaves on an empty clip, a finished burst,
				// or a shot not yet due.
				while (true)
				{
					if (weapon.nextShotMoment > time)
					{
						if (burstFire && weapon.nextShotNumberInFireBurst >= charSheetParams.weaponFireBurstLength)
						{
							FinishBurst(ref weapon, charSheetParams.weaponFireBurstInterval);
						}
						return;
					}
					if (ammo.ammoInClip == 0)
					{
						if (burstFire)
						{
							FinishBurst(ref weapon, charSheetParams.weaponFireBurstInterval);
						}
						return;
					}
					if (burstFire && weapon.nextShotNumberInFireBurst >= charSheetParams.weaponFireBurstLength)
					{
						FinishBurst(ref weapon, charSheetParams.weaponFireBurstInterval);
						return;
					}
					// All shots fired in this tick share one shot effect entity, created on the
					// first shot only.
					if (shotEffectId == 0)
					{
						shotEffectId = gs.tables.gameEntity.Next();
						gs.tables.weaponShotEffect.Add(shotEffectId, new WeaponShotEffect { shotTime = time, shooter = charId });
					}

					// Blend weight from previous to current barrel pose, taken from where the due
					// moment falls within the last tick: a shot due at the current tick takes the
					// current pose, and earlier catch-up shots lean towards the previous pose.
					float lerpFactor = 1f - (time - weapon.nextShotMoment);
					int bulletsPerShot = (int)charSheetParams.bulletsPerShot;
					Vector3 origin = new Vector3(
						Utility.Lerp(barrelDirection.prevGunPosition.X, barrelDirection.gunPosition.X, lerpFactor),
						Utility.Lerp(barrelDirection.prevGunPosition.Y, barrelDirection.gunPosition.Y, lerpFactor),
						Utility.Lerp(barrelDirection.prevGunPosition.Z, barrelDirection.gunPosition.Z, lerpFactor));
					Vector3 direction = new Vector3(
						Utility.Lerp(barrelDirection.prevGunDirection.X, barrelDirection.gunDirection.X, lerpFactor),
						Utility.Lerp(barrelDirection.prevGunDirection.Y, barrelDirection.gunDirection.Y, lerpFactor),
						Utility.Lerp(barrelDirection.prevGunDirection.Z, barrelDirection.gunDirection.Z, lerpFactor));
					WeaponHitEffect hitEffect = new WeaponHitEffect {
						shooter = charId,
						shotTime = time,
						direction = direction,
						hitType = Damage.DamageType.Shot
					};
					// Pellets test every mannequin (1); the aimed one stays in barrelDirection.
					ulong mannequinAtGunPoint = barrelDirection.mannequinAtGunPoint;
					if (bulletsPerShot > 1)
					{
						mannequinAtGunPoint = 1;
					}
					Shot shot = new Shot {
						shooter = charId,
						itemId = equippedItem.item,
						minDistance = (int)charSheetParams.weaponMinDistance,
						maxDistance = (int)charSheetParams.weaponMaxDistance,
						damageOnMinDistance = (int)charSheetParams.weaponDamageOnMinDistance,
						damageOnMaxDistance = (int)charSheetParams.weaponDamageOnMaxDistance,
						armorPenetration = charSheetParams.weaponArmourPenetration,
						headMultiplier = charSheetParams.weaponDamageHead,
						bodyMultiplier = charSheetParams.weaponDamageBody,
						armMultiplier = charSheetParams.weaponDamageArm,
						legMultiplier = charSheetParams.weaponDamageLeg,
						tick = barrelDirection.observeTime,
						origin = origin,
						direction = direction,
						radius = 0f,
						mannequinAtGunPoint = mannequinAtGunPoint,
						hitBoxType = barrelDirection.hitBoxType,
						damageType = Damage.DamageType.Shot
					};
					// Each pellet gets its own spread, drawn from the character's RNG state in a
					// fixed order, so the same state yields the same pellet directions.
					if (mannequinAtGunPoint > 0 && bulletsPerShot > 1)
					{
						Quaternion baseRotation = Quaternion.LookRotation(direction, Vector3.Up);
						for (int bullet = 0; bullet < bulletsPerShot; bullet++)
						{
							float spread = gs.NextRandomFloat(ref rngState);
							double angle = gs.NextRandomFloat(ref rngState) * Math.PI * 2d;
							// spread scales the radius and angle the direction around the barrel
							// axis, both scaled by spreadADS.
							Quaternion spreadRotation = Quaternion.FromEuler(new Vector3((float)(Math.Cos(angle) * spread), (float)(Math.Sin(angle) * spread), 0f) * charSheetParams.spreadADS);
							Quaternion bulletRotation;
							Quaternion.Multiply(ref baseRotation, ref spreadRotation, out bulletRotation);
							shot.direction = Quaternion.Transform(Vector3.Backward, bulletRotation);
							hitEffect.direction = shot.direction;
							ulong shotId = gs.tables.gameEntity.Next();
							gs.tables.shot.Add(shotId, ref shot);
							gs.tables.weaponHitEffect.Add(shotId, ref hitEffect);
						}
					}
					else
					{
						ulong shotId = gs.tables.gameEntity.Next();
						gs.tables.shot.Add(shotId, ref shot);
						gs.tables.weaponHitEffect.Add(shotId, ref hitEffect);
					}
					ammo.ammoInClip--;
					// Any shot drains endurance to zero, which also blocks the Walk to Run change
					// until it recovers.
					endurance.endurance = 0f;
					if (burstFire)
					{
						weapon.nextShotNumberInFireBurst++;
					}
					weapon.nextShotMoment += shotInterval;
				}
			}

			private void FinishBurst(ref Weapon weapon, float burstInterval)
			{
				weapon.nextShotNumberInFireBurst = 0;
				weapon.isBurst = false;
				// The next burst may start only after burstInterval, counted from the tick the
				// burst ended.
				weapon.timeOfNextBurst = time + ToTicksExtension.ToTicks(burstInterval);
			}
		}

		private sealed class SpawnZoneStatesUpdater
		{
			public Entity1JoinTo0By0<GameStateTables>.E1Components1c<SpawnZone>.Prepared query;
			public Entity1JoinTo0By0<GameStateTables>.E1Components2cc<Transformation, Avatar>.Prepared avatarQuery;

			internal void UpdateSpawnZonesStates(GameState gamestate)
			{
				GameStateTables tables = gamestate.tables;
				query.Exec(gamestate, tables, (GameState gs, ulong zoneId, ref SpawnZone zone) =>
				{
					Vector3 zonePosition = zone.position;
					float zoneRadius = zone.radius;
					ulong zoneTeam = zone.team;
					// A held zone is lost to any enemy inside it; an ally alone refreshes the
					// capture time.
					if (zoneTeam != 0)
					{
						bool hasAlly = false;
						bool hasEnemy = false;
						avatarQuery.Exec(gamestate, tables, (GameState gs2, ulong avatarId, ref Transformation tr, ref Avatar avatar) =>
						{
							if (Vector3.DistanceSquared(tr.position, zonePosition) <= zoneRadius * zoneRadius)
							{
								if (avatar.team == zoneTeam)
								{
									hasAlly = true;
								}
								else
								{
									hasEnemy = true;
								}
							}
						});
						if (hasEnemy)
						{
							zone.team = 0;
							zone.captureTime = gs.Time;
						}
						else if (hasAlly)
						{
							zone.captureTime = gs.Time;
						}
					}
					else
					{
						// An empty neutral zone resets captureTime to 0; one team alone captures
						// it, while mixed teams only refresh the time.
						ulong team = 0;
						bool canCapture = true;
						avatarQuery.Exec(gamestate, tables, (GameState gs2, ulong avatarId, ref Transformation tr, ref Avatar avatar) =>
						{
							if (Vector3.DistanceSquared(tr.position, zonePosition) <= zoneRadius * zoneRadius)
							{
								if (team == 0)
								{
									team = avatar.team;
								}
								else if (avatar.team != team)
								{
									canCapture = false;
								}
							}
						});
						if (team != 0)
						{
							zone.captureTime = gs.Time;
							if (canCapture)
							{
								zone.team = team;
							}
						}
						else
						{
							zone.captureTime = 0;
						}
					}
				});
			}
		}

		private sealed class DamageShockProcessor
		{
			public DeferredDeleter deleter;

			internal void DamageShocking(GameState gs, ulong hitId, ref DamageShock shock, ulong charId, ref CharacterController charController, ref CharacterSheetParams charSheetParams)
			{
				if (shock.startTime <= gs.Time && gs.Time <= shock.endTime)
				{
					// Damping starts at shock.amount and eases back to 1 over the shock window; it
					// is multiplied into the existing value, so overlapping shocks stack.
					float progress = Utility.InverseLerp(shock.startTime, shock.endTime, gs.Time);
					charController.shockSpeedDamping *= Utility.Lerp(shock.amount, 1f, progress);
				}
				// The shock entry is deleted once its window has passed, after the deletion is
				// flushed.
				if (gs.Time > shock.endTime)
				{
					deleter.Delete(hitId);
				}
			}
		}

		private sealed class EnemyNearSpawnCheck
		{
			public ulong teamId;
			public SpawnZone zone;
			public bool result;

			internal void CheckAvatar(GameState gs, ulong avatarId, ref Avatar avatar, ref Transformation transform)
			{
				if (avatar.team != teamId)
				{
					Vector3 toZone = zone.position - transform.position;
					float distance = toZone.Length();
					// Enemies inside radius+3 always block; between that and max(radius+8, 16)
					// they block only when facing the zone. For a 4-unit zone the near limit is 7
					// and the view limit 16.
					float viewRange = Math.Max(zone.radius + 8f, 16f);
					if (distance < zone.radius + 3f || (distance < viewRange && Vector3.Dot(toZone, transform.rotation.Forward()) > 0f))
					{
						result = false;
					}
				}
			}
		}

		private sealed class RespawnProcessor
		{
			public Entity1JoinTo0By0<GameStateTables>.E1Components2cc<RespawnAvatar, Client>.Prepared query;
			public Entity1JoinTo0By0<GameStateTables>.E1Components1c<SpawnZone>.Prepared spawnZoneQuery;
			public Entity1JoinTo0By0<GameStateTables>.E1Components1c<SpawnPoint>.Entity2JoinTo1By1<GameStateTables>.E2Components1c<SpawnZone>.Prepared spawnPointQuery;
			public Entity1JoinTo0By0<GameStateTables>.E1Components1c<Transformation>.Prepared transformQuery;
			public Func<GameState, SpawnZone, ulong, bool> IsSpawnAvailable;
			public Entity1JoinTo0By0<GameStateTables>.E1Components2cc<Transformation, Avatar>.Prepared avatarQuery;

			internal void UpdateSpawnAvailability(GameState gamestate)
			{
#if REPEATED_COPY
				var context = new RespawnContext();
				context.owner = this;
				context.gamestate = gamestate;
				context.tables = context.gamestate.tables;
				context.deleter = context.tables.GetDeferredDeleter(context.tables.respawnAvatar);
				// Occupancy is refreshed at most once per pass and is stale at the start.
				context.needOccupiedRefresh = true;
				query.Exec(context.gamestate, context.tables, context.bum);
#else
				var tables = gamestate.tables;
				var deleter = tables.GetDeferredDeleter(tables.respawnAvatar);
				// Occupancy is refreshed at most once per pass and is stale at the start.
				bool needOccupiedRefresh = true;
				// Picks a free spawn zone and a free point in it, then queues avatar creation for the
				// client. Zone order is own team's newest capture, then neutral, then enemy-owned, then
				// any free zone. Returns early with a log if no zone or point is found.
				query.Exec(gamestate, tables, (GameState gs, ulong clientID, ref RespawnAvatar respawnAvatar, ref Client client) =>
				{
					// Recomputes occupancy flags for every zone and point. It first marks all zones occupied,
					// then frees each zone that has a free point, from current transforms.
					if (needOccupiedRefresh)
					{
						spawnZoneQuery.Exec(gamestate, tables, delegate(GameState gs2, ulong spawnID, ref SpawnZone spawn)
						{
							spawn.occupied = true;
						});

						spawnPointQuery.Exec(gamestate, tables, tables, delegate(GameState gs2, ulong pointId, ref SpawnPoint point, ulong zoneId, ref SpawnZone zone)
						{
							Vector3 pointPos = point.position;
							bool pointOccupied = false;
							bool hasTransform = false;

							transformQuery.Exec (gs2, tables, delegate (GameState gs3, ulong trId, ref Transformation tr) {
								// A point counts as occupied when any transform is within sqrt(3), about
								// 1.73 units; 3 is the squared distance.
								pointOccupied |= Vector3.DistanceSquared (pointPos, tr.position) < 3;
								hasTransform  = true;
							});

							point.occupied = pointOccupied;
							// A zone stays occupied only while every point in it is, as it is re-derived after a
							// point is picked below.
							zone.occupied &= point.occupied;

							if (!hasTransform)
							{
								zone.occupied = false;
							}
						});


						needOccupiedRefresh = false;
					}

					ulong clientTeam = client.team;

					// phase 0: find a spawn zone
					ulong curZoneID = 0;

					int captureTime = -1;
					spawnZoneQuery.Exec(gamestate, tables, delegate(GameState gs2, ulong spawnID, ref SpawnZone spawn)
					{
						// Keeps the own-team zone with the highest captureTime. Starting at -1 lets a
						// captureTime of 0 qualify.
						if (spawn.team == clientTeam && spawn.captureTime > captureTime && 
							!spawn.occupied && IsSpawnAvailable(gs2, spawn, clientTeam))
						{
							captureTime = spawn.captureTime;
							curZoneID = spawnID;
						}
					});

					// Id 0 means nothing was picked, so zone ids are assumed to be nonzero.
					if (curZoneID == 0) {
						// select the neutral spawn furthest from the enemy spawns
						// if there are no enemy spawns, then select a random neutral one

						ulong furthestZoneID = 0;
						float furthestDist = 0;

						int neutralSpawnCount = 0;

						spawnZoneQuery.Exec (gamestate, tables, delegate (GameState gs2, ulong neutralID, ref SpawnZone neutralSpawn) {
							// A neutral zone here is one with team 0 that has never been captured.
							if (neutralSpawn.team != 0) return;
							if (neutralSpawn.captureTime != 0) return;
							if (neutralSpawn.occupied) { return; }
							if (!IsSpawnAvailable (gs2, neutralSpawn, clientTeam)) { return; }

							Vector3 neutralSpawnPosition = neutralSpawn.position;

							spawnZoneQuery.Exec(gs2, tables, delegate(GameState gs3, ulong enemyId, ref SpawnZone enemySpawn) {
								if (enemySpawn.team == 0) return;
								if (enemySpawn.team == clientTeam) return;
								// here we know it's an enemy spawn

								float neutralAndEnemyDistSqr = Vector3.DistanceSquared (enemySpawn.position, neutralSpawnPosition);

								// furthestDist is shared across all neutral zones. The winner is therefore
								// the neutral zone with the single largest squared distance to any one
								// enemy zone, not to the nearest one.
								if (neutralAndEnemyDistSqr <= furthestDist) return;
								// this is the furthest spawn 

								furthestDist = neutralAndEnemyDistSqr;
								furthestZoneID = neutralID;
							});
							// Counted even when no enemy zone exists, so the random fallback below still
							// has candidates.
							neutralSpawnCount++;
						});

						if (furthestZoneID != 0)
						{
							// select the furthest spawn
							curZoneID = furthestZoneID;
						}
						else if (neutralSpawnCount > 0)
						{
							// Turns the count into a random index. This assumes NextRandomInt(n) returns
							// 0..n-1, and the countdown below hits 0 at that index. The filters must match
							// the counting pass exactly, or the index shifts.
							neutralSpawnCount = gamestate.NextRandomInt(neutralSpawnCount);
							// randomly select a spawn
							spawnZoneQuery.Exec(gamestate, tables, delegate(GameState gs2, ulong neutralID, ref SpawnZone neutralSpawn) {
								if (neutralSpawn.team != 0) return;
								if (neutralSpawn.captureTime != 0) return;
								if (neutralSpawn.occupied) { return; }
								if (!IsSpawnAvailable(gs2, neutralSpawn, clientTeam)) { return; }

								if (neutralSpawnCount == 0)
								{
									curZoneID = neutralID;
								}
								neutralSpawnCount--;
							});
						}

					}


					// Falls back to enemy-owned zones that are free, ranked by distance from enemy
					// avatars.
					if (curZoneID == 0)
					{

						ulong furthestZoneID = 0;
						float furthestDist = 0;
						int enemySpawnZoneCount = 0;

						spawnZoneQuery.Exec(gamestate, tables, delegate(GameState gs2, ulong spawnID, ref SpawnZone spawn) {
							if (spawn.team == 0 || spawn.team == clientTeam) return;
							if (spawn.occupied) { return; }
							if (!IsSpawnAvailable(gs2, spawn, clientTeam)) { return; }

							Vector3 spawnPosition = spawn.position;

							// With no enemy avatars alive, furthestZoneID stays 0 and the random pick
							// below is used instead.
							avatarQuery.Exec(gs2, tables, delegate(GameState gs3, ulong avatarId, ref Transformation transformation, ref Avatar avatar) {
								if (avatar.team == clientTeam) return;

								float spawnAndAvatarDist = Vector3.DistanceSquared(transformation.position, spawnPosition);
								if (spawnAndAvatarDist <= furthestDist) return;

								furthestDist = spawnAndAvatarDist;
								furthestZoneID = spawnID;
							});

							enemySpawnZoneCount++;
						});

						if (furthestZoneID != 0)
						{
							// select the furthest spawn
							curZoneID = furthestZoneID;
						}
						else if (enemySpawnZoneCount > 0)
						{
							enemySpawnZoneCount = gamestate.NextRandomInt(enemySpawnZoneCount);
							// randomly select a spawn
							spawnZoneQuery.Exec(gamestate, tables, delegate(GameState gs2, ulong spawnID, ref SpawnZone spawn) {
								if (spawn.team == 0 || spawn.team == clientTeam) return;
								if (spawn.occupied) { return; }
								if (!IsSpawnAvailable(gs2, spawn, clientTeam)) { return; }

								if (enemySpawnZoneCount == 0)
								{
									curZoneID = spawnID;
								}
								enemySpawnZoneCount--;
							});
						}
					}

					// Last resort: any unoccupied zone, ignoring team and IsSpawnAvailable.
					if (curZoneID == 0)
					{
						ulong furthestZoneID = 0;
						float furthestDist   = 0;
						int   enemyCount     = 0;

						spawnZoneQuery.Exec(gamestate, tables, delegate(GameState gs2, ulong spawnID, ref SpawnZone spawn) {
							if (spawn.occupied) { return; }

							Vector3 spawnPosition = spawn.position;

							avatarQuery.Exec(gs2, tables, delegate(GameState gs3, ulong avatarId, ref Transformation transformation, ref Avatar avatar) {
								if (avatar.team == clientTeam) return;

								float spawnAndAvatarDist = Vector3.DistanceSquared(transformation.position, spawnPosition);
								if (spawnAndAvatarDist <= furthestDist) return;

								furthestDist = spawnAndAvatarDist;
								furthestZoneID = spawnID;
							});

							// Despite its name, this counts candidate zones, not enemies.
							enemyCount++;
						});

						if (furthestZoneID != 0)
						{
							// select the furthest spawn
							curZoneID = furthestZoneID;
						}
						else if (enemyCount > 0)
						{
							enemyCount = gamestate.NextRandomInt(enemyCount);
							// randomly select a spawn
							spawnZoneQuery.Exec(gamestate, tables, delegate(GameState gs2, ulong spawnID, ref SpawnZone spawn) {
								if (spawn.occupied) { return; }

								if (enemyCount == 0)
								{
									curZoneID = spawnID;
								}
								enemyCount--;
							});
						}

					}

					if (curZoneID == 0)
					{
						// The client is not respawned this call. allowRespawn and the deleter entry are
						// left in place.
						gamestate.Log.Warning(Common.Debug.LogTag.Authority, "Could not find spawn zone", 0);
						return;
					}

					// randomly pick a spawn point in this zone

					// phase 0: count spawn points in the zone
					int spawnPointCount = 0;
					ulong selectedPointId = 0;
					// spawnPointQuery yields each point together with its owning zone, so the zone id
					// filters points to curZoneID.
					spawnPointQuery.Exec(gamestate, tables, tables, delegate(GameState gs2, ulong pointID, ref SpawnPoint point, ulong zoneID, ref SpawnZone zone) {
						if (zoneID != curZoneID) { return; }
						if (point.occupied) { return; }

						spawnPointCount++;
					});


					// phase 1: pick one of them
					if (spawnPointCount > 0)
					{

						// pick any
						spawnPointCount = gamestate.NextRandomInt(spawnPointCount);
						spawnPointQuery.Exec(gamestate, tables, tables, delegate(GameState gs2, ulong pointID, ref SpawnPoint point, ulong zoneID, ref SpawnZone zone) {
							if (zoneID != curZoneID) { return; }
							if (point.occupied) { return; }

							// Same countdown pick as for zones. The skip filters must stay identical to
							// the counting pass above.
							if (spawnPointCount == 0)
							{
								selectedPointId = pointID;
							}
							spawnPointCount--;
						});

					}

					// if there are no good spawn points, then don't spawn

					if (selectedPointId == 0)
					{
						// Reached when the chosen zone has no free points, since a zone stays free while
						// any of its points is free.
						gamestate.Log.Fatal(Common.Debug.LogTag.Authority, "Could not find spawn point", 0);
						return;
					}

					// Takes a copy, then writes it back with AddReplace, so the occupied flag persists in
					// the table.
					SpawnPoint selectedPoint = tables.spawnPoint.GetCopy(selectedPointId);
					selectedPoint.occupied = true;
					tables.spawnPoint.AddReplace(selectedPointId, ref selectedPoint);

					// determine if the zone is occupied
					bool tmpZoneOccupied = true; // assume that all points are occupied and unset this value
					// Re-derives the zone flag after marking the point. A zone is occupied only if all its
					// points are.
					spawnPointQuery.Exec(gamestate, tables, tables, delegate(GameState gs2, ulong pointId, ref SpawnPoint point, ulong zoneId, ref SpawnZone zone) {
						if (zoneId != curZoneID) { return; }

						tmpZoneOccupied &= point.occupied; // curZone is occupied only if every point in it is occupied

						zone.occupied = tmpZoneOccupied;

					});

					// selectedPoint is a local copy, so its position and rotation are still valid here.
					tables.createAvatar.Add(clientID, new CreateAvatar()
					{
						team = client.team,
						position = selectedPoint.position,
						rotation = selectedPoint.rotation,
					});

					gamestate.matchState.updateTotalAndBestScore.AddReplace(clientID);
					tables.allowRespawn.Delete(clientID);
					// Runs after the avatar request is queued and respawn permission is removed.
					deleter.Delete(clientID);
				});
#endif
			}
		}

#if REPEATED_COPY
		private sealed partial class RespawnContext
		{
			public bool needOccupiedRefresh;
			public GameState gamestate;
			public GameStateTables tables;
			public DeferredDeleter deleter;
			public RespawnProcessor owner;
			public Entity1JoinTo0By0<GameStateTables>.E1Components1c<SpawnPoint>.Entity2JoinTo1By1<GameStateTables>.E2Components1c<SpawnZone>.Prepared.Processor<GameState> spawnPointProcessor;
		}
#endif
	}
}
