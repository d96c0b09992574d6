using System;
using System.Collections.Generic;
using System.Linq;
using BEPUphysics;
using BEPUphysics.Character;
using BEPUutilities;
using ES;


namespace Common.Game
{
	public partial class GameState
	{
		[ProcessorMaker(ProcessorName.HideWeapon)]
		public static Action<GameState> MakeProcessorHideWeapon (QueryExecutor queryExecutor)
		{
			// Matches weapons whose hide phase has finished by this tick, together with the owning
			// character's sheet and current weapon.
			var query = new Query ()
			.Join<GameStateTables> ()
				.Components (ts => ts.changingWeapon, (ChangingWeapon c, int t) => c.state == ChangingWeapon.State.Hide && c.endTime <= t, ts => ts.weapon)
			.Join<GameStateTables> (ts => ts.weapon, (Weapon c) => c.owner)
				.Components (ts => ts.characterSheetParams, ts => ts.currentWeapon)
			.Prepare (queryExecutor);

			var queryWeapons = new Query ()
			.Join<GameStateTables> ()
				.Components (ts => ts.weapon, ts => ts.changingWeapon)
			.Prepare (queryExecutor);

#if REPEATED_COPY
			return game =>
			{
				query.Exec (
					game, game.tables, game.tables, game.Time, 
					(
						GameState bot,
						ChangingWeapon changingWeapon,
						Weapon weapon,
						CharacterSheetParams characterSheetParams,
						CurrentWeapon currentWeapon) =>
						{
							var weaponId = changingWeapon.weapon;
			        		Console.WriteLine(string.Format("Weapon {0} hides", weaponId));

							var weaponClass = Weapons.Params[weapon.weaponType].weaponClass;

							// The hidden weapon loses its weapon and barrel records, so later
							// queries stop treating it as held.
							bot.tables.weapon.Write.Remove(weaponId);

							bot.tables.barrelDirection.Write.Remove(weaponId);

							// Guns also drop their receiver direction and restart view kick. Any
							// other class drops its swing decay instead.
							if(weaponClass == WeaponClass.Gun)
							{
								bot.tables.receiverDirection.Write.Remove(weaponId);
								bot.tables.barrelDirection.Write.Remove(weaponId);
							    (bot.tables.viewKickState.Write.TryGet(weaponId) ?? new ViewKickState()).Reset(bot.Time);
							}
							if(weaponClass != WeaponClass.Gun)
							{
								bot.tables.decaySwing.Write.Remove(weaponId);
							}

							if(bot.tables.sniperSway.Read.Has(weaponId))
							{
							 	var s = bot.tables.sniperSway.Pick(weaponId);
							 	s.isZoomed = false;
							}

							List<ulong> toDelete = new List<ulong>();
							queryWeapons.Exec (bot, bot.tables, (GameState context, Weapon weaponOfAnother, ChangingWeapon changingWeaponOfAnother) =>
							{
								// Only weapons still mid-change, or in a Hide or Show phase, are
								// considered. Of those, only ones with the same owner are handled.
								if(!(changingWeaponOfAnother.changeTime > bot.Time || changingWeaponOfAnother.state == ChangingWeapon.State.Hide || changingWeaponOfAnother.state == ChangingWeapon.State.Show))
									return;

								Console.WriteLine("!!!!!!!!!!!!!!!");
								if(weaponOfAnother.owner != weapon.owner)
									return;

								// Each such weapon is detached from the hand and turned back into
								// a free body at its current transform. It gets zero velocity and
								// the holstered or hand offset chosen by Equip.
								toDelete.Add(changingWeaponOfAnother.weapon);
								bot.tables.weapon.Write.Remove(changingWeaponOfAnother.weapon);
								bot.tables.boneAttachState.Write.Replace(changingWeaponOfAnother.holderBone, weapon.owner, new BoneAttachState{avatarId = weapon.owner, bone = "weapon"});
						        var newbody = EntityCreator.CreateBodyState();
						        bot.tables.body.Write.Set(changingWeaponOfAnother.weapon, newbody);
						        bot.tables.bodyVelocity.Write.Set(changingWeaponOfAnother.weapon, new BodyVelocity{amount = EntityCreator.Zero});
						       	bot.tables.worldPositionState.Write.Set(changingWeaponOfAnother.weapon, new WorldPositionState{position = bot.tables.transformation.Read.Get(changingWeaponOfAnother.weapon).position});
						        bot.tables.weaponPosition.Write.Set(changingWeaponOfAnother.weapon, new WeaponPosition{position = EntityCreator.Zero, prevPosition = EntityCreator.Zero});
						        var weaponClassOfAnother = Weapons.Params[weaponOfAnother.weaponType].weaponClass;
						        bot.tables.boneOffset.Write.Set(changingWeaponOfAnother.weapon, new BoneOffset
						        {
						        	position =  EntityCreator.Weapon.Equip(characterSheetParams.constitution, weaponClassOfAnother) ? Weapons.HolsteredPositions[weaponClassOfAnother] : Weapons.HandPositions[weaponClassOfAnother],
						        	orientation = EntityCreator.Weapon.Equip(characterSheetParams.constitution, weaponClassOfAnother) ? Weapons.HolsteredOrientations[weaponClassOfAnother] : Weapons.HandRotations[weaponClassOfAnother],
						    	});
						        bot.tables.boneExclude.Write.Remove(changingWeaponOfAnother.weapon);
						        bot.tables.boneInclude.Write.Set(changingWeaponOfAnother.weapon, new BoneInclude{attached = false});
						        var scale = new Scale{scale = EntityCreator.Weapon.FPSScale};
						        bot.tables.scale.Write.Set(changingWeaponOfAnother.weapon, scale);
							});

							// ChangingWeapon rows are removed only after queryWeapons finishes, so
							// that table is not changed while the query walks it. ToArray is
							// needed because the list is also shrunk inside the loop.
							foreach(var item in toDelete.ToArray())
							{
								bot.tables.changingWeapon.Write.Remove(item);
								toDelete.Remove(item);
							}

						});
			};
#else
			return game =>
			{
				(game.queryChangingWeapons, game.queryWeapons) = (query, queryWeapons);
				game.ChangingWeapons();
			};
#endif
		}

		[ProcessorMaker(ProcessorName.StartChangingWeapon)]
		public static Action<GameState> MakeProcessorStartChangingWeapon (QueryExecutor queryExecutor)
		{
			var query = new Query ()
			.Join<InputActionTables> ()
				.Components (ts => ts.startChangingWeapon, ts => ts.inputAction)
			.Join<GameStateTables> (ts => ts.inputAction, (InputAction c) => c.character)
				.Components (ts => ts.characterSheetParams, ts => ts.currentWeapon)
			.Join<GameStateTables> (ts => ts.currentWeapon, (CurrentWeapon c) => c.weapon)
				.Components (ts => ts.changingWeapon)
			.Prepare (queryExecutor);

#if REPEATED_COPY
			return game =>
			query.Exec(game, game.inputActions, game.tables, game.tables, (GameState gamestate, StartChangingWeapon ev, InputAction action, CharacterSheetParams characterSheetParams, CurrentWeapon current, ChangingWeapon changingWeapon) =>
			{
                var slot = ev.slot;

				if(characterSheetParams.hp <= 0)
					return;


				// Bits 0 to 4 mark the slots that may be switched to. A slot outside 0 to 4 never
				// passes the mask test below, so the request is ignored.
				var openSlots = 0b11111;

				// Slot 0 means "pick for me". The scan takes the first container from 1 to 15 that
				// holds a weapon of this character and is not already in a change of that
				// character's weapons. If none qualifies, the request is dropped.
				if(slot == 0)
				{
					int i;
					for(i = 1; i < 16; ++i)
					{
						if(gamestate.tables.weapons.Read.Has(current.IdOfBase(), i) && gamestate.tables.changingWeapon.Filter(w => gamestate.tables.weapon.Read.Get(w.weapon).owner == action.character).All(w => gamestate.tables.weapon.Read.Get(w.weapon).container != i))
							break;
					}

					if(i == 16)
					{
						Console.WriteLine("Impossible to change weapon (empty)");
						return;
					}
					slot = i;
				}	

				if(changingWeapon != null)
				{
					// The slot the current holder bone already occupies is cleared, so asking for
					// the slot already in hand does nothing.
					openSlots ^= 1 << gamestate.tables.boneAttachState.Read.Get(changingWeapon.holderBone).slot;
				}

				if((openSlots & (1 << slot)) == 0)
				{
					return;
				}

				if(changingWeapon == null)
				{
					// With no change in progress, the current weapon's own ChangingWeapon record
					// is restarted toward the requested slot.
					gamestate.tables.changingWeapon.Write.Replace(current.weapon, gamestate.tables.changingWeapon.Read.Get(current.weapon).Given(gamestate.Time, slot));
				}
				else
				{
					// A change requested before the previous one's changeTime cancels the old
					// weapon at once. The new weapon then inherits the remaining time, shortened.
					if(changingWeapon.changeTime > gamestate.Time)
					{//too soon
						Console.WriteLine("Too soon to change weapon, but we accept your nervousness and order.");

						Console.WriteLine("REMOVING!!! " + current.weapon);
						var weapons = EntityCreator.RemoveWeapon(gamestate.tables, current.weapon, (ChangingWeapon c, Component<GameStateTables> comp) => gamestate.tables.boneAttachState.Write.Replace(c.holderBone, comp.owner, new BoneAttachState{avatarId = comp.owner, bone = "weapon"}));
						var barrel = weapons.receiver;
						ChangingWeapon oldChanging = gamestate.tables.changingWeapon.Read.Get(current.weapon);

						gamestate.tables.changingWeapon.Write.Replace(barrel, 
							       	new ChangingWeapon
							       	{
							    		endTime = gamestate.Time + (int)((oldChanging.changeTime - gamestate.Time) / 3 * 4 / ToMap.TIME * ToMap.TIME),//old time + 4/3's 1/3rd
							            changeTime = gamestate.Time + (int)((oldChanging.changeTime - gamestate.Time) / 3 / ToMap.TIME * ToMap.TIME),
							            state = ChangingWeapon.State.Show,
							    		holderBone = oldChanging.holderBone
							       	});


				        // The weapon leaves the hand carrying its last hand motion. The position
				        // change over one tick times SimulationFramerate gives a per-second
				        // velocity that is added to the body. The position is then zeroed so the
				        // same motion is not applied twice.
				        var weaponPositionBarrel = gamestate.tables.weaponPosition.Read.TryGet(barrel);

				        if(weaponPositionBarrel != null)
				        {
				            gamestate.tables.weaponPosition.Write.Set(barrel, new WeaponPosition{position = EntityCreator.Zero, prevPosition = EntityCreator.Zero});
                            gamestate.tables.bodyVelocity.Write.Set(weapons.receiver, (gamestate.tables.bodyVelocity.Write.Update(weapons.receiver, (ref BodyVelocity velocity) => velocity.amount += (weaponPositionBarrel.position - weaponPositionBarrel.prevPosition) * DefaultSettings.SimulationFramerate)));
				        }

                      	var weaponPositionReceiver = gamestate.tables.weaponPosition.Read.TryGet(weapons.receiver);

				        if(weaponPositionReceiver != null)
				        {
				            gamestate.tables.weaponPosition.Write.Set(weapons.receiver, new WeaponPosition{position = EntityCreator.Zero, prevPosition = EntityCreator.Zero});
                            gamestate.tables.bodyVelocity.Write.Set(weapons.receiver, (gamestate.tables.bodyVelocity.Write.Update(weapons.receiver, (ref BodyVelocity velocity) => velocity.amount += (weaponPositionReceiver.position - weaponPositionReceiver.prevPosition) * DefaultSettings.SimulationFramerate)));
				        }


						// The holder bone is re-pointed at the character's attached avatar with
						// the newly requested slot.
						gamestate.tables.boneAttachState.Write.Replace(oldChanging.holderBone, gamestate.AttachedAvatar(action.character), new BoneAttachState{avatarId = gamestate.AttachedAvatar(action.character), bone = "weapon", slot = slot});
					}
					else
					{//not too soon
						Console.WriteLine("Normal change.");
						// A normal change keeps the holder bone's avatar and bone name and only
						// swaps the slot.
						var boneAttachState = gamestate.tables.boneAttachState.Read.Get(changingWeapon.holderBone);
						gamestate.tables.changingWeapon.Write.Replace(changingWeapon.weapon, changingWeapon.Given(gamestate.Time, slot));
						gamestate.tables.boneAttachState.Write.Replace(changingWeapon.holderBone, boneAttachState.avatarId, new BoneAttachState{avatarId = boneAttachState.avatarId, bone = boneAttachState.bone, slot = slot});
					}
				}
			});
#else
			return game => query.Exec(game, game.inputActions, game.tables, game.tables, ad.ly.StartHidingWeapon);
#endif
		}

		[ProcessorMaker(ProcessorName.GunKick)]
		public static Action<GameState> MakeProcessorGunKick(QueryExecutor queryExecutor)
		{
			var queryState = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.gunKickState, ts => ts.characterSheetParams, ts => ts.rngState)
				.Prepare (queryExecutor);
			
			// Every tick each kick state gets a fresh random pair. receiver X lies in [-0.5, 0.5)
			// and Y in [0, 1).
#if REPEATED_COPY
			return gamestate =>
			{
				queryState.Exec(gamestate, gamestate.tables, (GameState context, GunKickState kickstate, CharacterSheetParams params_, RNGState rngState) =>
				{
					kickstate.kickReceiver = new Vector2(
						(float)(rngState.random.NextDouble() - 0.5),
						(float)rngState.random.NextDouble()
					);

					// barrel X takes the sign of receiver X. barrel Y is |receiver X| times a
					// factor between about 0.64 and 1.2. Both are then halved.
					kickstate.kickBarrel = new Vector2(
						(float)rngState.random.NextDouble() * M.Sign(kickstate.kickReceiver.X),
						M.Abs(kickstate.kickReceiver.X) * (0.2f + 0.8f / (0.8f + (float)rngState.random.NextDouble()))
					).Scaling (0.5f);
				});
			};
#else
			return gamestate => queryState.Exec(gamestate, gamestate.tables, ad.ly.UpdateGunKick);
#endif
		}

		[ProcessorMaker(ProcessorName.ViewKick)]
		public static Action<GameState> MakeProcessorViewKick(QueryExecutor queryExecutor)
		{
			var queryState = new Query ()
			.Join<GameStateTables> ()
				.Components (ts => ts.viewKickState, ts => ts.characterSheetParams, ts => ts.rngState)
			.Prepare (queryExecutor);

#if REPEATED_COPY
			return game =>
			{
					queryState.Exec(
							game,
							game.tables,
							(GameState gamestate, ViewKickState kickstate, CharacterSheetParams params_, RNGState rngState) =>
							{

						// The previous kick is scaled by CLAMP(10 - 5 * elapsed / reset time, 1,
						// 10): 10 right after a kick, 5 at one reset time, and 1 from 1.8 reset
						// times on. A random term of up to about 0.11 is then added.
						kickstate.kickAngular = (kickstate.kickAngular * M.CLAMP(10 - 5 * (gamestate.Time - kickstate.kickStart) / Weapons.TIME_TO_RESET_KICK_ANGULAR, 1, 10)) + (
							new Vector2(
								(float)(rngState.random.NextDouble() - 0.5),
								(float)rngState.random.NextDouble() / 3
							) * (0.01f + 0.1f * (float)rngState.random.NextDouble() * (0.2f + 0.8f * (float)rngState.random.NextDouble()))
						);

						// Math.Min(0, ...) keeps both asymptotes at zero or below. Each pushes
						// against the sign of the angular kick, and its size grows with |kick| /
						// 0.1.
						kickstate.asymptote_x = Math.Min(0, (kickstate.asymptote_x * M.CLAMP(10 - 5 * (gamestate.Time - kickstate.kickStart) / Weapons.TIME_TO_RESET_KICK_ASYMPTOTE_X, 1, 10)) + (M.Sign(kickstate.kickAngular.X)==0?(M.Sign((float)rngState.random.NextDouble() - 0.5f))
							                                                                                      	:  ( - M.Sign(kickstate.kickAngular.X) )) * 30f * (0.01f + 0.29f * M.Abs(kickstate.kickAngular.X)/0.1f));

						// When Y has no sign, (random - 3) is always negative, so the term
						// resolves to 2.
						kickstate.asymptote_y = Math.Min(0, (kickstate.asymptote_y * M.CLAMP(10 - 5 * (gamestate.Time - kickstate.kickStart) / Weapons.TIME_TO_RESET_KICK_ASYMPTOTE_Y, 1, 10)) + (M.Sign(kickstate.kickAngular.Y)==0?(-M.Sign((float)rngState.random.NextDouble() - 3f) * 2)
							                                                                                      	: ( - M.Sign(kickstate.kickAngular.Y) )) * 30f * (0.01f + 0.29f * M.Abs(kickstate.kickAngular.Y)/0.1f));

						// Stamping kickStart here makes the next tick's decay measure time from
						// this kick.
						kickstate.kickStart = gamestate.Time;

					});

			};
#else
			return game => queryState.Exec(game, game.tables, ad.ly.UpdateViewKick);
#endif
		}

		[ProcessorMaker(ProcessorName.Knife)]
		public static Action<GameState> MakeProcessorKnifeState (QueryExecutor queryExecutor)
		{
			var queryState = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.knifeState)
				.Prepare (queryExecutor);

			var queryAction = new Query ()
				.Join<InputActionTables> ()
				.Components (ts => ts.knifeAction, ts => ts.inputAction)
				.Join<GameStateTables>(ts => ts.inputAction, (InputAction c) => c.character)
				.Components (ts => ts.characterSheetParams, ts => ts.knifeState, ts => ts.barrelDirection)
				.Prepare (queryExecutor);

#if REPEATED_COPY
			return game => 
			{
				// Phase changes test exact equality with the current time, so each deadline must
				// land on a tick the game actually runs.
				queryState.Exec (game, game.tables, (GameState gamestate, KnifeState kState) => 
					{
						if (kState.state == KnifeState.State.DelayHit && kState.timeToHit == gamestate.Time) 
						{
							kState.state = KnifeState.State.Hit;
						}
						if (kState.state == KnifeState.State.AfterHit && kState.timeToAfterHit == gamestate.Time) 
						{
							kState.state = KnifeState.State.None;
						}
						if (kState.state == KnifeState.State.FastHit && kState.endTimeFastHit == gamestate.Time) 
						{
							kState.state = KnifeState.State.None;
						}
					});

				queryAction.Exec (game, game.inputActions, game.tables,
					(GameState gamestate, KnifeAction ev, InputAction comp, CharacterSheetParams character, KnifeState knifeState, BarrelDirection barrelDirection) =>
					{
						// Any knife input first cancels the running phase, so a new input always
						// restarts the animation.
						knifeState.state = KnifeState.State.None;

						if (ev.action == KnifeAction.Action.BeginHit) 
						{
							knifeState.state = KnifeState.State.DelayHit;
							// Timings are in 24ths of ToMap.TIME. The hit lands 15/24 of
							// ToMap.TIME after the start and recovery ends 75/24 after the hit. A
							// fast hit lasts 27/24.
							knifeState.timeToHit = gamestate.Time + (int)((15.0d / 24.0d) * ToMap.TIME);
							knifeState.timeToAfterHit = knifeState.timeToHit + (int)((75.0d / 24.0d) * ToMap.TIME);
							// The previous tick's barrel direction is stored so the hit uses the
							// aim at the moment of the swing.
							knifeState.directionOnHit = barrelDirection.directionOnPreviousTick;
						} 
						else if (ev.action == KnifeAction.Action.FastHit) 
						{
							knifeState.state = KnifeState.State.FastHit;
							knifeState.endTimeFastHit = gamestate.Time + (int)((27.0d / 24.0d) * ToMap.TIME);
						}
					});
			};
#else
			return game =>
			{
				queryState.Exec(game, game.tables, ad.ly.FinishKnifeHit);
				queryAction.Exec(game, game.inputActions, game.tables, ad.ly.StartKnifeHit);
			};
#endif
		}

		[ProcessorMaker(ProcessorName.Spread)]
		public static Action<GameState> MakeProcessorSpread(QueryExecutor queryExecutor)
		{
			var queryState = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.spreadState, ts => ts.characterSheetParams, ts => ts.characterState, ts => ts.rngState)
				.Prepare (queryExecutor);

#if REPEATED_COPY
			return gamestate => 
			{
				queryState.Exec (gamestate, gamestate.tables, (GameState context, SpreadState state, CharacterSheetParams weaponState, CharacterState characterState, RNGState rngState) => 
					{

						// A pending shot draws one clamped normal offset from the current spread,
						// and is then consumed.
						if(state.shotId != null)
						{
							state.spread = rngState.random.NextClampedNormalVector3(state.spread_deg);
							state.shotId = null;
						}

						var flags = EntityCreator.Weapon.ChangeSpread(weaponState.flags, state.spread_deg);
						// NaN spread, or FoolProof among the flags returned by ChangeSpread,
						// resets spread to zero.
						if(state.spread_deg.HasNaN() || flags.Has(WeaponFlags.FoolProof))
						{
							state.spread_deg = 0;
							state.spread = Vector3.Zero;
						}
						else
						{
							// Spread decays harmonically: 1 / (1/s + recovery / fps). For example,
							// s = 4, recovery 60 and 60 fps give 1 / (0.25 + 1) = 0.8. The result
							// is capped at Weapons.maxSpread.
							var amt = MathHelper.Clamp(1 / ((1 / state.spread_deg) + weaponState.recoverySpeed / DefaultSettings.SimulationFramerate), 0, Weapons.maxSpread);

							// An infinite result is treated as no spread at all.
							if (float.IsInfinity (amt)) 
							{
								state.spread_deg = 0;
							} 
							else
							{
								state.spread_deg = amt;
								// At or below half of maxSpread the shot offset is cleared, so
								// small spread does not move the aim.
								if (state.spread_deg <= Weapons.maxSpread * 0.5f)
									state.spread = Vector3.Zero;
							}
						}

					});
			};
#else
			return gamestate => queryState.Exec(gamestate, gamestate.tables, ad.ly.UpdateSpread);
#endif
		}

		[ProcessorMaker(ProcessorName.ShootCooldown)]
		public static Action<GameState> MakeProcessorShootCooldown(QueryExecutor queryExecutor)
		{
			var query = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.shootCooldown, ts => ts.characterState, ts => ts.characterSheetParams)
				.Prepare (queryExecutor);

#if REPEATED_COPY
			return gamestate => 
			{
				query.Exec (gamestate, gamestate.tables, (GameState context, ShootCooldown cooldown, CharacterState characterState, CharacterSheetParams characterSheetParams) => {
							cooldown.rate = characterState.shooting ? cooldown.rate + characterSheetParams.rateOfFire / DefaultSettings.SimulationFramerate : 0;

							if(cooldown.rate > 1)
								cooldown.rate = 1;
						});
			};
#else
			return gamestate => query.Exec(gamestate, gamestate.tables, ad.ly.UpdateShootCooldown);
#endif
		}

		[ProcessorMaker(ProcessorName.JumpCooldown)]
		public static Action<GameState> MakeProcessorJumpCooldown (QueryExecutor queryExecutor)
		{
			var query = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.jumpCooldown, ts => ts.characterState, ts => ts.characterSheetParams)
				.Prepare (queryExecutor);

#if REPEATED_COPY
			return gamestate => 
			{
				// A jump resets the cooldown to 0. Otherwise it refills at rateOfFire per second
				// up to 1.
				query.Exec (gamestate, gamestate.tables, (GameState context, JumpCooldown cooldown, CharacterState characterState, CharacterSheetParams characterSheetParams) => {
					if (characterState.jump) 
					{
						cooldown.rate = 0;
					} 
					else 
					{
						cooldown.rate = cooldown.rate + characterSheetParams.rateOfFire / DefaultSettings.SimulationFramerate;
					}

					if(cooldown.rate > 1)
						cooldown.rate = 1;
				});
			};
#else
			return gamestate => query.Exec(gamestate, gamestate.tables, ad.ly.UpdateJumpCooldown);
#endif
		}

		[ProcessorMaker(ProcessorName.FallDamage)]
		public static Action<GameState> MakeProcessorFallDamage(QueryExecutor queryExecutor)
		{
			var queryHit = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.characterController, ts => ts.characterSheetParams, ts => ts.health, ts => ts.bodyVelocity, ts => ts.avatar)
				.Prepare (queryExecutor);

			var queryLethal = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.health, ts => ts.bodyVelocity, ts => ts.avatar)
				.Prepare (queryExecutor);

#if REPEATED_COPY
			return game => {

				// Only characters standing on a support are checked. Without support data no
				// damage is applied that tick.
				queryHit.Exec (game, game.tables, (GameState gamestate, CharacterController controller, CharacterSheetParams param, Health hp, BodyVelocity velocity, Avatar avatar) => 
				{
					var ourVerticalVelocity = controller.Body.LinearVelocity.Y;
					var supportData = controller.SupportFinder.SupportData;
					if (supportData == null)
						return;

					// The factor is 0 above FALL_VELOCITY_NO_EFFECT. In linear mode it reaches 1
					// at FALL_VELOCITY_MAX. Otherwise the same ratio is raised to DAMAGE_EXP. It
					// is weighted by the Y of the support normal.
					var fallFactor = - supportData.Value.Normal.Y * (ourVerticalVelocity < FALL_VELOCITY_NO_EFFECT ?
						(DamageFactor.Linear
							? ((float)FALL_VELOCITY_NO_EFFECT - ourVerticalVelocity)/((float)FALL_VELOCITY_NO_EFFECT - FALL_VELOCITY_MAX)
							: (float)Math.Pow((double)((float)FALL_VELOCITY_NO_EFFECT - ourVerticalVelocity)/((float)FALL_VELOCITY_NO_EFFECT - FALL_VELOCITY_MAX), DAMAGE_EXP))
								: 0.0f);

					// Health is written as a new record on the avatar's owner rather than changed
					// in place.
					gamestate.tables.health.Write.Set(avatar.owner, new Health { hp = hp.hp - fallFactor * param.fallDamage * FALL_VELOCITY_MAX*FALL_VELOCITY_MAX  });
				});

				// Anyone at or below 0 hp has velocity zeroed every tick.
				queryLethal.Exec (game, game.tables, (GameState context, Health hp, BodyVelocity velocity, Avatar avatar) => 
				{
					if(hp.hp <= 0)
						velocity.amount = EntityCreator.Zero;
				});
			};
#else
			return game =>
			{
				queryHit.Exec(game, game.tables, ad.ly.ApplyFallDamage);
				queryLethal.Exec(game, game.tables, ad.ly.ApplyLethalSpeedDamage);
			};
#endif
		}

		[ProcessorMaker(ProcessorName.SniperSway)]
		public static Action<GameState> MakeProcessorSniperSway(QueryExecutor queryExecutor)
		{
			var query = new Query ()
				.Join<GameStateTables> ()
				.Components(ts => ts.characterSheetParams, ts => ts.aiming, ts => ts.sniperSway, ts => ts.characterState, ts => ts.endurance)
				.Prepare (queryExecutor);
				
#if REPEATED_COPY
			return game => 
			{
				query.Exec(game, game.tables, (GameState gamestate, CharacterSheetParams weapon, Aiming aim, SniperSway state, CharacterState cState, Endurance endurance) =>
					{
						Vector3 dir = Vector3.Zero;
						// The sway cycles through four points A, B, C, D. Each tick moves toward
						// the point just reached, drawn toward zero by endurance: a rate of 1
						// removes the sway entirely. The point just left is then redrawn for the
						// next lap.
						if (state.currentDirection == SniperSway.Direction.A) 
						{
							dir = Vector3.Lerp (state.a, EntityCreator.Zero, endurance.rate);
							state.tmp = state.b;
							state.currentDirection = SniperSway.Direction.B;
							// The first RNG entity's generator is used for everyone. X is replaced
							// when it is NaN or beyond twice swayDegrees, and Z is always zeroed.
							state.b = gamestate.tables.rngState.Read.Entities.Select (e => gamestate.tables.rngState.Read.Get (e)).First ().random.NextClampedNormalVector3 (weapon.swayDegrees);
							if(float.IsNaN(state.b.X) || state.b.X > 2* weapon.swayDegrees)
								state.b.X = weapon.swayDegrees;
							state.b.Z = 0;
						} 
						else if (state.currentDirection == SniperSway.Direction.B) 
						{
							dir = Vector3.Lerp (state.b, EntityCreator.Zero, endurance.rate);
							state.tmp = state.c;
							state.currentDirection = SniperSway.Direction.C;
							state.c = gamestate.tables.rngState.Read.Entities.Select (e => gamestate.tables.rngState.Read.Get (e)).First ().random.NextClampedNormalVector3 (weapon.swayDegrees);
							if(float.IsNaN(state.c.X) || state.c.X > 2* weapon.swayDegrees)
								state.c.X = weapon.swayDegrees;
							state.c.Z = 0;
						} 
						else if (state.currentDirection == SniperSway.Direction.C) 
						{
							dir = Vector3.Lerp (state.c, EntityCreator.Zero, endurance.rate);
							state.tmp = state.d;
							state.currentDirection = SniperSway.Direction.D;
							state.d = gamestate.tables.rngState.Read.Entities.Select (e => gamestate.tables.rngState.Read.Get (e)).First ().random.NextClampedNormalVector3 (weapon.swayDegrees);
							if(float.IsNaN(state.d.X) || state.d.X > 2* weapon.swayDegrees)
								state.d.X = weapon.swayDegrees;
							state.d.Z = 0;
						} 
						else 
						{
							dir = Vector3.Lerp (state.d, EntityCreator.Zero, endurance.rate);
							state.tmp = state.a;
							state.currentDirection = SniperSway.Direction.A;
							state.a = gamestate.tables.rngState.Read.Entities.Select (e => gamestate.tables.rngState.Read.Get (e)).First ().random.NextClampedNormalVector3 (weapon.swayDegrees);
							if(float.IsNaN(state.a.X) || state.a.X > 2* weapon.swayDegrees)
								state.a.X = weapon.swayDegrees;
							state.a.Z = 0;
						}

						var ourHeadSway = state.tmp + dir;

						var ourZoomSway = ourHeadSway;

						if (state.currentFrameTime < state.switchFramesTime)
							++state.currentFrameTime;
						else
						{
							state.currentFrameTime = 0;
							// A lower endurance lengthens the hold between frame switches, from 5
							// ticks at rate 1 to 10 at rate 0.
							state.switchFramesTime = (int)(5 + 5 * (1 - endurance.rate));
						}

						state.isZoomed = aim.isZoomed;

						state.velocity = ourZoomSway;
					});
			};
#else
			return game => query.Exec(game, game.tables, ad.ly.UpdateSniperSway);
#endif
		}

		[ProcessorMaker(ProcessorName.Suicide)]
		public static Action<GameState> MakeProcessorSuicide(QueryExecutor queryExecutor)
		{
			var query = new Query ()
				.Join<InputActionTables> ()
					.Components (ts => ts.suicide)
				.Join<GameStateTables> (ts => ts.suicide, (Suicide c) => c.suicider)
				.Components (ts => ts.avatar)
				.Prepare (queryExecutor);
			
#if REPEATED_COPY
			return game =>
			{
				query.Exec (game, game.inputActions, game.tables, (GameState gamestate, Suicide entity, Avatar avatar) => 
				{	
					gamestate.tables.death.Write.Set(entity.suicider, new Death {
						victim = entity.suicider
					});
				});
			};
#else
			return game => query.Exec(game, game.inputActions, game.tables, ad.ly.ApplySuicide);
#endif
		}

		[ProcessorMaker(ProcessorName.ThrowGrenade)]
		public static Action<GameState> MakeProcessorThrowGrenade(QueryExecutor queryExecutor)
		{
			new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.grenadeState)
				.Prepare (queryExecutor);

			var triggerThrowQuery = new Query ()
				.Join<InputActionTables> ()
				.Components (ts => ts.throwGrenade)
				.Join<GameStateTables> (ts => ts.throwGrenade, (ThrowGrenade c) => c.owner)
				.Components (ts => ts.avatar, ts => ts.grenadeState, ts => ts.characterSheetParams)
				.Prepare (queryExecutor);

			var updateSwingQuery = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.avatar, ts => ts.transformation, ts => ts.grenadeState, ts => ts.look, ts => ts.characterSheetParams)
				.Prepare (queryExecutor);

#if REPEATED_COPY
			return game => 
			{
				Single SwingTime = 0.8f;
				Single CooldownTime = 0.5f;

				triggerThrowQuery.Exec(game, game.inputActions, game.tables,
					(
						GameState gamestate,
						ThrowGrenade entity, 
						Avatar avatar, 
						GrenadeState grenadeState,
						CharacterSheetParams activeGrenade) => 
				{
					if(grenadeState.state == GrenadeState.State.None)
					{
						// The throw strength is taken only while idle and is clamped to [1/300,
						// 3].
						grenadeState.requestedAmount = Math.Max(1f/300f, Math.Min(3, entity.amount));
					}
				});

				updateSwingQuery.Exec(game, game.tables,
					(
						GameState gamestate,
						Avatar avatar, 
						Transformation transform, 
						GrenadeState grenadeState,
						Look look,
						CharacterSheetParams activeGrenade) => 
						{
							switch(grenadeState.state)
							{
								case GrenadeState.State.PullPin :
									// The pin animation adds the time since tick. Once it reaches
									// ToMap.TIME, the state moves to Swing.
									grenadeState.pinAnimation += gamestate.Time - grenadeState.tick;
									if(grenadeState.pinAnimation >= ToMap.TIME)
									{
										grenadeState.pinAnimation = 0;
										grenadeState.state = GrenadeState.State.Swing;
									}
									break;
								case GrenadeState.State.Swing : 
									Single swingAnimTime = gamestate.Time - grenadeState.tick;
									Console.WriteLine(grenadeState.requestedAmount + " " + Math.Min(swingAnimTime/ToMap.TIME,1f));
									// The angles grow with requestedAmount and with swing
									// progress, capped at 1 once SwingTime has passed.
									Matrix animation = Matrix.CreateFromYawPitchRoll((-25) * (1f/60) * grenadeState.requestedAmount * (Math.Min(swingAnimTime/SwingTime, 1) * M.ONEDEGREE)
									                                                 ,(-3f + 2f * grenadeState.requestedAmount) * (1f/60) * (Math.Min(swingAnimTime/SwingTime, 1) * M.ONEDEGREE)
									                                                 ,(15 +  25f * grenadeState.requestedAmount) * (1f/60) * (Math.Min(swingAnimTime/SwingTime, 1) * M.ONEDEGREE));

									grenadeState.swingOrientation = animation;
									grenadeState.swingOffset = animation.Translation;
									
									if(swingAnimTime >= SwingTime)
									{
										var needs = true;
										// The first grenade-class weapon in a right hand bound to
										// "weapon" moves its owner to Prepare. The local state is
										// set only if no such weapon exists.
										foreach(var bindableId in gamestate.tables.rightHand.Filter(t => t.bone == "weapon"))
										{
											var weapon = gamestate.tables.weapon.Pick(bindableId);
											if(!Weapons.Params[weapon.weaponType].HasClassOf(WeaponClass.Grenade))
												continue;

											gamestate.tables.grenadeState.Write.Set(weapon.owner, new GrenadeState{state = GrenadeState.State.Prepare});
											needs = false;
											break;
										}

										if(needs)
											grenadeState.state = GrenadeState.State.Prepare;
								
									}
									break;
								case GrenadeState.State.Prepare:
									swingAnimTime = gamestate.Time - grenadeState.tick;

									animation =  Matrix.CreateFromYawPitchRoll((0 * grenadeState.requestedAmount)
									                                           ,((7 + 25f * grenadeState.requestedAmount) * (1f/60) * (Math.Min(swingAnimTime/SwingTime, 1) * M.ONEDEGREE))
									                                           ,(-37 +  7f * grenadeState.requestedAmount) * (1f/60) * (Math.Min(swingAnimTime/SwingTime, 1) * M.ONEDEGREE));

									grenadeState.swingOrientation = animation;
									grenadeState.swingOffset = animation.Translation;
									Vector3 amount;
									// While preparing, the transform follows the view so the throw
									// starts from the camera.
									transform.world = look.viewOrientation.CalculateWorldOrientation(out amount);
									transform.position = look.viewPosition;

									break;
								case GrenadeState.State.Throw:
									swingAnimTime = gamestate.Time - grenadeState.tick;
									animation =  Matrix.CreateFromYawPitchRoll((0 * grenadeState.requestedAmount)
									                                           ,((-30f - 6f * grenadeState.requestedAmount) * (1f/(SwingTime * ToMap.TIME))* (Math.Min(swingAnimTime, SwingTime * ToMap.TIME) * M.ONEDEGREE))
									                                           ,((-11 +  6 * grenadeState.requestedAmount) * (1f/(SwingTime * ToMap.TIME))* (Math.Min(swingAnimTime, SwingTime * ToMap.TIME)* M.ONEDEGREE)));

									grenadeState.swingOrientation = animation;
									grenadeState.swingOffset = animation.Translation;
									
									// The throw phase ends after a third of SwingTime, measured in
									// ToMap.TIME units, and moves to Cooldown.
									if(swingAnimTime >= SwingTime * ToMap.TIME  * 0.33f)
									{
										grenadeState.state = GrenadeState.State.Cooldown;
									}
									break;
								case GrenadeState.State.Cooldown:
									swingAnimTime = gamestate.Time - grenadeState.tick;

									// Cooldown holds the pose at the full swing.
									animation =  Matrix.CreateFromYawPitchRoll((0 * grenadeState.requestedAmount)
									                                           ,((-30f - 6f * grenadeState.requestedAmount) * (1f/(SwingTime * ToMap.TIME))* (Math.Min(((SwingTime))* ToMap.TIME, SwingTime * ToMap.TIME)* M.ONEDEGREE))
									                                           ,((-11 +  6 * grenadeState.requestedAmount) * (1f/(SwingTime * ToMap.TIME))* (Math.Min(((SwingTime))* ToMap.TIME, SwingTime * ToMap.TIME)* M.ONEDEGREE)));

									grenadeState.swingOrientation = animation;
									grenadeState.swingOffset = animation.Translation;
									// After CooldownTime the amount is cleared and tick is
									// restamped, so the next throw measures from here.
									if(swingAnimTime >= CooldownTime * ToMap.TIME)
									{
										grenadeState.requestedAmount = 0;
										grenadeState.tick = gamestate.Time;
										grenadeState.state = GrenadeState.State.None;
									}
									
									break;
								default:

									break;
							}
							
						});
									
			};
#else
			var queryGrenadesToExplode = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.grenade, (Grenade c, int t) => c.explosionTime <= t, ts => ts.transformation)
				.Prepare (queryExecutor);

			return game =>
			{
				(game.queryGrenadeState, game.queryGrenadesSwing, game.queryGrenadesToExplode) = (triggerThrowQuery, updateSwingQuery, queryGrenadesToExplode);
				game.GrenadesCountDown();
			};
#endif
		}


#if REPEATED_COPY
		[ProcessorMaker(ProcessorName.CheckGrenade)]
		public static Action<GameState> MakeProcessorCheckGrenade(QueryExecutor queryExecutor)
		{
			var queryGrenade = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.grenade, (Grenade c, int t) => c.explosionTime <= t, ts => ts.transformation)
				.Prepare (queryExecutor);

			return game =>
			{
				// Deferred deleters keep the tables unchanged while queryGrenade runs. The
				// removals apply later.
				var deleterGrenade = game.tables.GetDeferredDeleter (game.tables.grenade);
				var deleterBody = game.tables.GetDeferredDeleter (game.tables.body);
				var deleterTransformation = game.tables.GetDeferredDeleter (game.tables.transformation);
				var deleterBodyVelocity = game.tables.GetDeferredDeleter (game.tables.bodyVelocity);
				
				queryGrenade.Exec (game, game.tables, game.Time, (GameState gamestate, Grenade state, Transformation transform) => 
					{
						var pos = transform.position;
						
						deleterBody.Set (state.body, null);
						deleterBodyVelocity.Set (state.body, null);
						deleterTransformation.Set (state.body, null);
						
						deleterGrenade.Remove (state.body);
						
						// The explosion is keyed on the grenade body and uses the position read
						// before the body was scheduled for removal.
						gamestate.tables.explosion.Write.Set (state.body, new Explosion
						                                      {
							maxAmount = state.amount,
							position = pos,
							owner = state.owner,
							ticksPassed = 0
						});
						
						
					});
				};
		}
#endif

		[ProcessorMaker(ProcessorName.UpdateKickWarning)]
		public static Action<GameState> MakeProcessorUpdateKickWarning (QueryExecutor queryExecutor)
		{
			var query = new Query ()
				.Join<GameStateTables> ()
					.Components (ts => ts.kickMessage)
				.Prepare (queryExecutor);

#if REPEATED_COPY
			return gamestate => 
			{
				var deleter = gamestate.tables.GetDeferredDeleter (gamestate.tables.kickMessage);
				query.Exec (gamestate, gamestate.tables, (GameState context, KickMessage kickMessage) => 
					{
						if(kickMessage == null)
							return;
						// Each tick takes ToMap.TIME off the warning. Once it is at or below 0,
						// the message is removed after the query.
						kickMessage.leftTime -= ToMap.TIME;
						if(kickMessage.leftTime <= 0)
							deleter.Remove(kickMessage.IdOfBase());
					});
				};
#else
			return gamestate => gamestate.DeleteKicks();
#endif
		}

		[ProcessorMaker(ProcessorName.CheckMine)]
		public static Action<GameState> MakeProcessorCheckMine(QueryExecutor queryExecutor)
		{
			var queryMine = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.mine, (Mine c, int t) => c.activationTime <= t, ts => ts.transformation)
				.Prepare (queryExecutor);
			var queryZombie = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.zombie, ts => ts.transformation)
				.Prepare (queryExecutor);
			var queryAvatar = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.avatar, ts => ts.transformation)
				.Prepare (queryExecutor);
		
#if REPEATED_COPY
			return gamestate =>
			{
				queryMine.Exec(gamestate,
				              gamestate.tables,
				              gamestate.Time,
				              (GameState context, Mine mine, Transformation transform) =>
				              {
					if(mine.exploded)
						return;

					queryZombie.Exec(gamestate, 
					                 gamestate.tables,
					                 (GameState zombieContext, Zombie c, Transformation transform_) =>
					                 {
						var dist = (transform.position - transform_.position).Length();
						if(dist <= DAMAGE_ZERO_RADIUS)
						{
							// The owner is exempt until MINE_ARMING_TIME after activation. Anyone
							// else within DAMAGE_ZERO_RADIUS triggers it at once.
							if(mine.owner == c.owner && mine.activationTime + MINE_ARMING_TIME >= gamestate.Time)
								return;
							
							// The explosion is keyed on the victim's owner and placed at the
							// victim's position. The death is queued rather than written directly.
							gamestate.tables.explosion.Write.Set(c.owner, new Explosion
							                                     {
								maxAmount = mine.amount,
								position = transform_.position,
								owner = mine.owner,
								ticksPassed = 0
							});
							deathQueue.Enqueue(new Death { victim = c.owner, killer = mine.owner});
							
						}
						});

					
					queryAvatar.Exec(gamestate, 
					                 gamestate.tables,
					                 (GameState avatarContext, Avatar c, Transformation transform_) =>
					                 {
						var dist = (transform.position - transform_.position).Length();
						if(dist <= DAMAGE_ZERO_RADIUS)
						{
							if(mine.owner == c.owner && mine.activationTime + MINE_ARMING_TIME >= gamestate.Time)
								return;
							
							gamestate.tables.explosion.Write.Set(c.owner, new Explosion
							                                     {
								maxAmount = mine.amount,
								position = transform_.position,
								owner = mine.owner,
								ticksPassed = 0
							});
							deathQueue.Enqueue(new Death { victim = c.owner, killer = mine.owner});
						}
						});
				});
			};
#else
			return gamestate =>
			{
				(gamestate.queryMine, gamestate.queryZombie, gamestate.queryAvatar) = (queryMine, queryZombie, queryAvatar);
				gamestate.MineExplode();
			};
#endif
		}
		
		[ProcessorMaker(ProcessorName.KillMine)]
		public static Action<GameState> MakeProcessorKillMine(QueryExecutor queryExecutor)
		{
			var queryMine = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.mine, (Mine c, int t) => c.explosionTime <= t)
				.Join<GameStateTables> (ts => ts.mine, (Mine c) => c.owner)
				.Components (ts => ts.avatar)
				.Prepare (queryExecutor);
			
#if REPEATED_COPY
			return game =>
			{	
				queryMine.Exec(game, 
				               game.tables,  
				               game.tables, 
				               game.Time, 
				               (GameState gamestate, Mine mine, Avatar owner) =>
				               {
					if(mine.exploded)
						return;
					
					if(owner != null)
					{
						// The mine is rewritten as exploded with explosionTime at Int32.MaxValue,
						// so neither this query nor CheckMine acts on it again.
						gamestate.tables.mine.Write.Replace(mine.IdOfBase(), new Mine {owner = mine.owner, activationTime = mine.activationTime,explosionTime = Int32.MaxValue,amount = mine.amount,exploded = true} );
						gamestate.tables.explosion.Write.Set(mine.IdOfBase(), new Explosion
						                                     {
							maxAmount = mine.amount,
							position = owner.IdOfBase() == null ? Vector3.Zero : gamestate.tables.transformation.Read.Get(owner.IdOfBase()).position,
							owner = mine.owner,
							ticksPassed = 0
						});
						
					}
				});
			};
#else
			return game => queryMine.Exec(game, game.tables, game.tables, game.Time, ad.ly.ApplyMineDamage);
#endif
		}

		/// <summary>
		/// When a death names a mine entity, that entity's mine, transform, mannequin and health
		/// are removed after the query finishes.
		/// </summary>
		private static Action<GameState> MakeProcessorMineDeath (QueryExecutor queryExecutor)
		{
			var query = new Query ()
				.Join<GameStateTables> ()
				.Components (ts => ts.death)
				.Join<GameStateTables> (ts => ts.death, (Death c) => c.victim)
				.Components (ts => ts.mine, ts => ts.transformation)
				.Prepare (queryExecutor);
			
#if REPEATED_COPY
			return gamestate =>
			{			
				var mineDeleter = gamestate.tables.GetDeferredDeleter (gamestate.tables.mine);
				var transformDeleter = gamestate.tables.GetDeferredDeleter (gamestate.tables.transformation);
				var mannequinDeleter = gamestate.tables.GetDeferredDeleter (gamestate.tables.mannequin);
				var healthDeleter = gamestate.tables.GetDeferredDeleter (gamestate.tables.health);
				query.Exec (
					gamestate, 
					gamestate.tables, 
					gamestate.tables, 
					(
						GameState context,
						Death death, 
						Mine mine, 
						Transformation transform) => 
					{
						mineDeleter.Remove (death.victim);
						transformDeleter.Remove (death.victim);
						
						mannequinDeleter.Remove(death.victim);
						healthDeleter.Remove(death.victim);
						
					});
				};
#else
			return gamestate =>
			{
				gamestate.queryMineDeaths = query;
				gamestate.MineDies();
			};
#endif
		}
	}
}
