using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BEPUutilities;
using ES;
using AutoServer;
using static Common.Game.Commands;
using Common.Game.Input;
using Common.Game.Physics;
using Common.Debug;

namespace Common.Game
{
	public partial class GameState
	{
		public void CopyTables(GameState gs2)
		{
			tables.Copy(gs2.tables);
			// Each table set is copied only when its Version differs, which skips unchanged data;
			// tables and megaCards are always copied.
			if (phyDescTables.Version != gs2.phyDescTables.Version)
            {
				phyDescTables.Copy(gs2.phyDescTables);
			}
			if (profiles.Version != gs2.profiles.Version)
            {
				profiles.Copy(gs2.profiles);
			}
			if (items.Version != gs2.items.Version)
            {
				items.Copy(gs2.items);
			}
			if (cards.Version != gs2.cards.Version)
            {
				cards.Copy(gs2.cards);
			}
			megaCards.Copy(gs2.megaCards);
			if (matchState.Version != gs2.matchState.Version)
            {
				matchState.Copy(gs2.matchState);
			}
			if (inputActions.Version != gs2.inputActions.Version)
            {
				inputActions.Copy(gs2.inputActions);
			}
			if (navTables.Version != gs2.navTables.Version)
			{
				navTables.Copy(gs2.navTables);
			}
			if (pendingAchievements.Version != gs2.pendingAchievements.Version)
			{
				pendingAchievements.Copy(gs2.pendingAchievements);
			}
			// grantedAchievements may be null on either side; the target is made to match the
			// source: dropped when the source has none, created and filled when only the source
			// has one.
			if (grantedAchievements != null)
            {
				if (gs2.grantedAchievements != null)
                {
					if (grantedAchievements.Version != gs2.grantedAchievements.Version)
					{
						grantedAchievements.Copy(gs2.grantedAchievements);
					}
                }
                else
                {
					grantedAchievements = null;
                }
            }
            else
            {
				if (gs2.grantedAchievements != null)
                {
					grantedAchievements = new AchievementTables();
					grantedAchievements.Copy(gs2.grantedAchievements);
                }
            }
		}
		
		public void RegisterWWW(Server www, Editor editor, Func<string, Func<string, string>, string> postHook)
		{
			www.AddHandler("/state/new/", delegate (string req) { 
				// Creates a new entity id and selects it in the editor; the id is returned as the
				// response text.
				var entity = tables.gameEntity.Next();
				Monitor.Editor.SetSelected(entity);
				return entity.ToString();
			});
			
			www.AddHandler("/state/save/", delegate (string req) { 
				Editor.Save(tables, "state.json");
				return "saved";
			});
			
			www.AddHandler("/state/load/", delegate (string req) { 
				Editor.Load(tables, "state.json");
				return "loaded";
			});

			editor.AddTableSetEdit("state", () => tables, postHook);
			editor.AddTableSetEdit("megacards", () => megaCards, postHook);
		}
		
		public void StartTick()
		{
			var gameTime = tables.gameTime.GetCopy(GameTime.ID);
			// Game time moves forward one tick per call; the copy is written back because the
			// table holds values.
			gameTime.time++;
			tables.gameTime.AddReplace(GameTime.ID, ref gameTime);
		}

		ulong NewInputAction(int observeTime, ulong character)
		{
			var e = inputActions.actionEntity.Next();
			inputActions.inputAction.Add(e, new InputAction { observeTime = observeTime, character = character });
			return e;
		}
		
		/// <summary>
		/// Входим в эту функцию, когда приходит команда Command.
		/// Запрашиваем персонажей со всех игроков и делаем из этого компоненты.
		/// Эти компоненты будут процесситься обычными способами, 
		/// т.е. не известно, были ли компоненты сделаны в копии или в реальном состоянии.
		/// </summary>
		public static Action<GameState, Command, Buttons> MakeProducerInputActions(QueryExecutor queryExecutor)
		{
			// query per user
			var query = new Query()
				.Join<IdTables>()
				.Components<EmptyIdComponent>(ts => ts.ids)
				.Join<GameStateTables>()
				.Components<CharacterController, CharacterState, ShootCooldown, CharacterSheetParams, CurrentWeapon>(
					ts => ts.characterController,
					ts => ts.characterState,
					ts => ts.shootCooldown,
					ts => ts.characterSheetParams,
					ts => ts.currentWeapon)
				.Join<GameStateTables>(ts => ts.currentWeapon, c => c.weapon)
				.Components<Weapon, WeaponAmmo, Reloading, ChangingWeapon>(
					ts => ts.weapon,
					ts => ts.weaponAmmo,
					ts => ts.reloading,
					ts => ts.changingWeapon)
				.Prepare(queryExecutor);

			// Ищет предметы мин по аватарам.
			var queryMine = new Query()
				.Join<GameStateTables>()
				.Components<MineBag, EquippedItem>(ts => ts.mineBag, ts => ts.equippedItem)
				.Join<IdTables>(ts => ts.equippedItem, c => c.avatar)
				.Components<EmptyIdComponent>(ts => ts.ids)
				.JoinTo1<ItemTables>(ts => ts.equippedItem, c => c.item)
				.Components<Common.Mine>(ts => ts.mine)
				.Prepare(queryExecutor);

			// Ищет предметы маяков по аватарам.
			var queryBeacon = new Query()
				.Join<GameStateTables>()
				.Components<BeaconBag, EquippedItem>(ts => ts.beaconBag, ts => ts.equippedItem)
				.Join<IdTables>(ts => ts.equippedItem, c => c.avatar)
				.Components<EmptyIdComponent>(ts => ts.ids)
				.JoinTo1<ItemTables>(ts => ts.equippedItem, c => c.item)
				.Components<Common.Beacon>(ts => ts.beacon)
				.Prepare(queryExecutor);

			// Ищет предметы гранат по аватарам.
			var queryGrenade = new Query()
				.Join<GameStateTables>()
				.Components<GrenadeBag, EquippedItem>(ts => ts.grenadeBag, ts => ts.equippedItem)
				.Join<IdTables>(ts => ts.equippedItem, c => c.avatar)
				.Components<EmptyIdComponent>(ts => ts.ids)
				.JoinTo1<ItemTables>(ts => ts.equippedItem, c => c.item)
				.Components<Common.Grenade>(ts => ts.grenade)
				.Prepare(queryExecutor);

			var tmpIdList = new IdTables();

#if REPEATED_COPY
			void bst(GameState gamestate, Command cmd, Buttons buttons)
			{
				query.Exec(gamestate, gamestate, (_0, _1, _2, ch, st, sc, sp, cw, wp, ws, wa, r, chw) =>
				{
					// observeTime is the command time minus its delay, the tick when the client
					// saw the state. Both are cast to int first, so the result may be negative
					// when Delay exceeds Time.
					var inputAction = gamestate.NewInputAction((int)cmd.Time - (int)cmd.Delay, ch);
					const byte movingBit = 1 << 0;
					const byte flyingBit = 1 << 1;
					const byte climbingBit = 1 << 2;
					const byte fallingClimbBit = 1 << 3;
					if ((buttons & Buttons.A_Forward) != 0)
						gamestate.inputActions.forward.Add(inputAction, new ForwardAction { dir = 1 });
					if ((buttons & Buttons.A_Backward) != 0)
						gamestate.inputActions.forward.Add(inputAction, new ForwardAction { dir = -1 });
					if ((buttons & Buttons.A_Right) != 0)
						gamestate.inputActions.right.Add(inputAction, new RightAction { dir = 1 });
					if ((buttons & Buttons.A_Left) != 0)
						gamestate.inputActions.right.Add(inputAction, new RightAction { dir = -1 });
					if ((buttons & Buttons.A_Jump) != 0)
						gamestate.inputActions.jump.Add(inputAction, new JumpAction());
					// A jump start time is added for every input, not only when Jump is pressed.
					gamestate.inputActions.jumpStartTime.Add(inputAction, new JumpStartTimeAction { time = (int)cmd.Time - (int)cmd.Delay });
					if ((buttons & Buttons.A_BodyState) != 0)
						gamestate.inputActions.changeBodyState.Add(inputAction, new ChangeBodyState { bodyState = (BodyState)(((int)sp.normalBodyState + 1) % (int)BodyState.BodyStateLenght) });
					if ((buttons & Buttons.A_Aiming) != 0)
					{
						byte state = sc.changeState;
						state |= RemoteAction.DeferredBit;

						gamestate.inputActions.aiming.Add(inputAction, new AimingAction { changeState = state });
					}
					if ((buttons & Buttons.A_Shoot) != 0)
					{
						gamestate.inputActions.shooting.Add(inputAction, new ShootingAction { state = RemoteAction.Activation });
					}
					// Reload requests are ignored for commands flagged RobotLike.
					if ((buttons & Buttons.A_Reloading) != 0 && (cmd.Flags & InputFlags.RobotLike) == 0)
					{
						gamestate.inputActions.startReloadingWeapon.Add(inputAction, new StartReloadingWeapon());
					}
					if ((buttons & Buttons.A_ActivateWeaponSpell) != 0)
					{
						gamestate.inputActions.weaponSpell.Add(inputAction, new WeaponSpellAction {  });
					}
					if ((buttons & Buttons.A_ShowPlace) != 0)
					{
						gamestate.inputActions.showPlace.Add(inputAction, new ShowPlaceAction { state = RemoteAction.Activation });
					}
					else
					{
						// With ShowPlace not pressed, a deactivation is sent only when the action
						// is marked as a repeated command, so a plain release adds nothing.
						if (gamestate.tables.basisCommandRepetition.Has(inputAction))
							gamestate.inputActions.showPlace.Add(inputAction, new ShowPlaceAction { state = RemoteAction.DeactivationBit });
					}

					gamestate.inputActions.smoothInput.Add(inputAction, new SmoothInputAction
					{
						currentForwardState = (buttons & Buttons.A_Forward) != 0,
						currentRightState = (buttons & Buttons.A_Right) != 0,
						horz = cmd.Diff.SAfwd,
						vert = cmd.Diff.SArgt,
						bodyState = flyingBit * Convert.ToByte(sp.normalBodyState == st.currentBodyState),
						moveState = movingBit * Convert.ToByte((st.currentMoveState == MoveState.Move || st.currentMoveState == MoveState.Flying)),
						restrictionState = flyingBit * Convert.ToByte(cw.restriction == CharacterRestriction.Flying) | climbingBit * Convert.ToByte(cw.restriction == CharacterRestriction.Climbing) | fallingClimbBit * Convert.ToByte(cw.restriction == CharacterRestriction.FallingClimb)
					});

					return;
				});
			}

			return bst;
#else
			return new InputProcessor { query = query, queryMine = queryMine, queryBeacon = queryBeacon, queryGrenade = queryGrenade, tmpIdList = tmpIdList }.ProcessInputInternal;
#endif
		}

		/// <summary>
		/// Clears action bag at the end of frame.
		/// Удаляет действия в конце кадра.
		/// </summary>
		public static Action<GameState> MakeProcessorClearActions(QueryExecutor queryExecutor)
		{
			var queryDeferredReloading = new Query()
				.Join<GameStateTables>()
				.Components<InputAction>(ts => ts.startDeferredReloading)
				.Prepare(queryExecutor);

			var queryDeferredAiming = new Query()
				.Join<GameStateTables>()
				.Components<InputAction>(ts => ts.startDeferredAiming)
				.Prepare(queryExecutor);

			return gamestate => 
			{
				// Actions are cleared first, then the deferred reload and aim requests are put
				// back as actions for the next frame; the deferred tables are emptied last so each
				// request is replayed once.
				gamestate.inputActions.Clear();

				// should do this for this input actions
				{
#if REPEATED_COPY
					queryDeferredReloading.Exec(gamestate, gamestate.tables, (ent, x) => gamestate.inputActions.startReloadingWeapon.Add(ent, new StartReloadingWeapon()));

					// All bits outside StateBits are set, so the aiming action carries no state
					// bits of its own.
					queryDeferredAiming.Exec(gamestate, gamestate.tables, (ent, x) => gamestate.inputActions.aiming.Add(ent, new AimingAction { changeState = 0xFF & ~RemoteAction.StateBits }));
#else
					queryDeferredReloading.Exec(gamestate, gamestate.tables, ProcessStartDeferredReloading);
					queryDeferredAiming.Exec(gamestate, gamestate.tables, ProcessStartDeferredAiming);
#endif
				}

				gamestate.tables.startDeferredReloading.Clear();
				gamestate.tables.startDeferredAiming.Clear();
			};
		}

		[ProcessorMaker(ProcessorName.AvatarMovement)]
		public static Action<GameState> MakeProcessorAvatarMovement(QueryExecutor queryExecutor)
		{
			// query per partition
			var query =  new Query()
				.Join<InputActionTables>()
				.Components<MoveAction, InputAction>(ts => ts.moveAction, ts => ts.inputAction)
				.Join<GameStateTables>(ts => ts.inputAction, c => c.character)
				.Components<Transformation, Look, CharacterController, CharacterSheetParams, CharacterState>(
				ts => ts.transformation,
				ts => ts.look,
				ts => ts.characterController,
				ts => ts.characterSheetParams,
				ts => ts.characterState)
				.Prepare(queryExecutor);

#if REPEATED_COPY
			return gamestate =>
			{
				// perform query
				query.Exec(gamestate, gamestate.inputActions, gamestate.tables, (ts, ia, tr, lo, cc, cp, cs) =>
				{
					// Stop or Shouldbe becomes Move only when this frame's energy cost, frameDiff
					// times movingEnergyFactor, is below the available moving energy.
					if ((cs.currentMoveState == MoveState.Stop | cs.currentMoveState == MoveState.Shouldbe) && Numerical.ApproxLess(ts.frameDiff * cc.movingEnergyFactor, cp.movingEnergy))
					{
						cs.currentMoveState = MoveState.Move;
					}

					if (cs.currentMoveState == MoveState.Move)
					{
						Base.ApplyMovement(ts.Base, lo.absLook, ia, cc, cp, ts.frameDiff);
					}
				});
			};
#else
			return gamestate => query.Exec(gamestate, gamestate.inputActions, gamestate.tables, ProcessMoveAction);
#endif
		}

		[ProcessorMaker(ProcessorName.ChangeBodyState)]
		public static Action<GameState> MakeProcessorChangeBodyState(QueryExecutor queryExecutor)
		{
			// query per partition
			var query = new Query()
				.Join<InputActionTables>()
				.Components<ChangeBodyState, InputAction>(ts => ts.changeBodyState, ts => ts.inputAction)
				.Join<GameStateTables>(ts => ts.inputAction, c => c.character)
				.Components<CharacterState>(ts => ts.characterState)
				.Join<GameStateTables>()
				.Components<Mannequin>(ts => ts.mannequin)
				.Prepare(queryExecutor);
#if REPEATED_COPY
			return gamestate =>
			{
				query.Exec(gamestate, gamestate.inputActions, gamestate.tables, gamestate.tables, (ts, ia, cs, man) =>
				{
					cs.currentBodyState = ts.bodyState;
					// timeBodyState is 1 when the new body state already equals the target,
					// otherwise 0 so the transition starts over.
					cs.timeBodyState = cs.currentBodyState == cs.targetBodyState ? 1f : 0f;

					byte state = RemoteAction.Predictive;
					gamestate.inputActions.changeBodyMannequin.Add(ia, new ChangeBodyMannequinAnim_AS
					{
						_state = state,
						tp = cs.BodyStateToAnimStateTypes(),
						time = new PredictiveResetAnimTime_AC
						{
							data = man.tick,
							cachedData = man.tick,
							controlData = new ControlStep { time = gamestate.Time, config = TimeControlType.Predictive },
							state = WarmPredictiveState
						}
					});
				});
			};
#else
			return gamestate => query.Exec(gamestate, gamestate.inputActions, gamestate.tables, gamestate.tables, ProcessChangeBodyState);
#endif
		}

		[ProcessorMaker(ProcessorName.ChangeMoveState)]
		public static Action<GameState> MakeProcessorChangeMoveState(QueryExecutor queryExecutor)
		{
			var query = new Query()
				.Join<InputActionTables>()
				.Components<ChangeMoveState, InputAction>(ts => ts.changeMoveState, ts => ts.inputAction)
				.Join<GameStateTables>(ts => ts.inputAction, c => c.character)
				.Components<CharacterState>(ts => ts.characterState)
				.Prepare(queryExecutor);
#if REPEATED_COPY
			return gamestate =>
			{
				query.Exec(gamestate, gamestate.inputActions, gamestate.tables, (ts, ia, cs) => { cs.currentMoveState = ts.moveState; });
			};
#else
			return gamestate => query.Exec(gamestate, gamestate.inputActions, gamestate.tables, ProcessChangeMoveState);
#endif
		}
		
		[ProcessorMaker(ProcessorName.ChangeAimState)]
		public static Action<GameState> MakeProcessorChangeAimState(QueryExecutor queryExecutor)
		{
			// query per partition
			var query = new Query()
				.Join<InputActionTables>()
				.Components<ChangeAimState, InputAction>(ts => ts.changeAimState, ts => ts.inputAction)
				.Join<GameStateTables>(ts => ts.inputAction, c => c.character)
				.Components<CharacterState, CurrentWeapon>(ts => ts.characterState, ts => ts.currentWeapon)
				.Join<GameStateTables>(ts => ts.currentWeapon, c => c.weapon)
				.Components<ChangingWeapon>(ts => ts.changingWeapon)
				.Prepare(queryExecutor);

#if REPEATED_COPY
			return gamestate =>
			{
				query.Exec(gamestate, gamestate.inputActions, gamestate.tables, gamestate.tables, (ts, ia, cs, cw, cg) =>
				{
					const byte aiming = 1 << 3;
					
					// Bit 3 of the character flags mirrors whether the main aim state is on.
					if ((ts.aimState & AimState.Main) != 0) cs.flags |= aiming;
					else cs.flags &= ~aiming;

					if (cg.state == ChangingState.Run && (cw.flags & CurrentWeaponFlags.Aimable) != 0)
                    {
						const int AimingDone = 2;
						// The AimingDone bit is toggled off only when aiming starts, and the
						// ChangingWeapon component is written back while the weapon change is
						// running.
						if ((cw.weaponApplyMask & AimingDone) != 0)
                        {
							if ((ts.aimState & AimState.Main) != 0)
							{
								cw.weaponApplyMask ^= AimingDone;
							}
							gamestate.tables.changingWeapon.Add(cg.weapon, cg);
						}
                    }
				});
			};
#else
			return gamestate => query.Exec(gamestate, gamestate.inputActions, gamestate.tables, gamestate.tables, ProcessChangeAimState);
#endif
		}

		public float NextRandomFloat(ref RNGState rngState) 
		{
			return RandomXoroshiro.NextFloat(ref rngState);
		}

		public float NextRandomFloat() 
		{
			// The parameterless random helpers all use slot 0 of the rngState table, so their
			// calls share one sequence.
			return RandomXoroshiro.NextFloat(ref tables.rngState.data[0]);
		}

		public void SeedRandom(ulong seed)
        {
			RandomXoroshiro.Seed(ref tables.rngState.data[0], seed);
		}
		
		public int NextRandomInt(int maxVal)
        {
			return RandomXoroshiro.NextInt(ref tables.rngState.data[0], maxVal);
        }
		
		[ProcessorMaker(ProcessorName.PrepareRandom)]
		public static Action<GameState> MakeProcessorPrepareRandom(QueryExecutor queryExecutor)
		{
			var query = new Query()
				.Join<GameStateTables>()
				.Components<RNGState, Avatar>(ts => ts.rngState, ts => ts.avatar)
				.Prepare(queryExecutor);

#if REPEATED_COPY
			return gamestate =>
			{
				// Every avatar with an RNG state reseeds the shared state in slot 0 with the same
				// seed, so the random sequence restarts identically each frame.
				query.Exec(gamestate, gamestate.tables, (gm, id) => gm.SeedRandom(RandomXoroshiro.seed));
			};
#else
			return gamestate => query.Exec(gamestate, gamestate.tables, ProcessAvatarCreated);
#endif
		}
		
		[ProcessorMaker(ProcessorName.LogicalReloading)]
		public static Action<GameState> MakeProcessorLogicalReloading(QueryExecutor queryExecutor)
		{
			// query per partition
			var query =  new Query()
				.Join<GameStateTables>()
				.Components<Reloading, WeaponAmmo, Weapon>(ts => ts.reloading, 
					(c, t) => (int)c.state > 1 && !(c.countTime > t), 
					ts => ts.weaponAmmo, 
					ts => ts.weapon)
				.Join<GameStateTables>(ts => ts.weapon, c => c.owner)
				.Components<CharacterSheetParams>(ts => ts.characterSheetParams).Prepare(queryExecutor);
				
#if REPEATED_COPY
			return gamestate =>
			{
				query.Exec(gamestate, gamestate.tables, gamestate.tables, gamestate.Time, (st, re, wa, wp, _, cp) =>
				{
					if (wa.clipAmmunition == wp.clipCapacity) return;
					
					int leftAmmunition = cp.backAmmunition;
					// Ammo needed to fill the clip. Example: capacity 30, clip 12, back 10 gives
					// diff 18 and backAmmunition -8, so diff drops to 10, the clip ends at 22 and
					// back ammunition at 0.
					int diff = wp.clipCapacity - wa.clipAmmunition;
					int backAmmunition = leftAmmunition - diff;
					if (backAmmunition < 0)
					{
						diff += backAmmunition;
						backAmmunition = 0;
					}
					wa.clipAmmunition += diff;
					cp.backAmmunition = backAmmunition;
					st.tables.weaponAmmo.AddReplace(wp.reloadingAmmo, ref wa);
					st.tables.characterSheetParams.AddReplace(wp.owner, ref cp);
				});
			};
#else
			return gamestate => query.Exec(gamestate, gamestate.tables, gamestate.tables, gamestate.Time, ProcessReloading);
#endif
		}

		[ProcessorMaker(ProcessorName.Reloading)]
		public static Action<GameState> MakeProcessorReloading(QueryExecutor queryExecutor)
		{
			// query per partition
			var query =  new Query()
				.Join<GameStateTables>()
				.Components<Reloading, WeaponAmmo, Weapon>(ts => ts.reloading, 
					(c, t) => (int)c.state != 0 && !(c.endTime > t), 
					ts => ts.weaponAmmo, 
					ts => ts.weapon)
				.Join<GameStateTables>(ts => ts.weapon, c => c.owner)
				.Components<CharacterSheetParams>(ts => ts.characterSheetParams).Prepare(queryExecutor);
				
#if REPEATED_COPY
			return gamestate =>
			{
				query.Exec(gamestate, gamestate.tables, gamestate.tables, gamestate.Time, (st, re, wa, wp, _, cp) =>
				{
					// The reloading component is removed and the dirty flag cleared before the
					// full-clip early return, so a reload that finds the clip already full still
					// ends here instead of matching again next frame.
					st.tables.reloading.Remove(_);
					wa.state &= ~WeaponAmmoState.Dirty;
					st.tables.weaponAmmo.AddReplace(wp.reloadingAmmo, ref wa);
					if (wa.clipAmmunition == wp.clipCapacity) return;
							
					int leftAmmunition = cp.backAmmunition;
					// Same fill rule as the logical reload: diff is capped by the ammo left in
					// reserve, so back ammunition never goes below zero. Example: capacity 8, clip
					// 0, back 5 gives a clip of 5 and reserve 0.
					int diff = wp.clipCapacity - wa.clipAmmunition;
					int backAmmunition = leftAmmunition - diff;
					if (backAmmunition < 0)
					{
						diff += backAmmunition;
						backAmmunition = 0;
					}
					wa.clipAmmunition += diff;
					cp.backAmmunition = backAmmunition;
					st.tables.weaponAmmo.AddReplace(wp.reloadingAmmo, ref wa);
					st.tables.characterSheetParams.AddReplace(wp.owner, ref cp);
				});
			};
#else
			return gamestate => query.Exec(gamestate, gamestate.tables, gamestate.tables, gamestate.Time, ProcessReloadingStage);
#endif
		}

		[ProcessorMaker(ProcessorName.StartReloadingWeapon)]
		public static Action<GameState> MakeProcessorStartReloadingWeapon(QueryExecutor queryExecutor)
		{
			// query per partition
			var query =  new Query()
				.Join<InputActionTables>()
				.Components<StartReloadingWeapon, InputAction>(ts => ts.startReloadingWeapon, ts => ts.inputAction)
				.Join<GameStateTables>(ts => ts.inputAction, c => c.character)
				.Components<CharacterSheetParams, CurrentWeapon>(ts => ts.characterSheetParams, ts => ts.currentWeapon)
				.Join<GameStateTables>(ts => ts.currentWeapon, c => c.weapon)
				.Components<Reloading, WeaponAmmo, Weapon>(ts => ts.reloading, ts => ts.weaponAmmo, ts => ts.weapon).Prepare(queryExecutor);
				
#if REPEATED_COPY
			return gamestate =>
			{
				query.Exec(gamestate, gamestate.inputActions, gamestate.tables, gamestate.tables, (_0, _1, ch, par, cu, we, re, wa, wp) =>
				{
					// Weapons without the MainAmmunition flag only reload from an empty clip and
					// with reserve left; they get a Dirty ammo entry and an end time, then return
					// without the main-ammunition path.
					if ((wp.flags & WeaponFlags.MainAmmunition) == 0)
					{
						if (wa.clipAmmunition == 0 && par.backAmmunition > 0)
						{
							wa.state |= WeaponAmmoState.Dirty;
							
							gamestate.tables.weaponAmmo.Add(wp.ammo, wa);
							re.state = (byte)ReloadingState.StartReload;
							// Here endTime is counted from now with no start delay, unlike the
							// main-ammunition path.
							re.endTime = (int)gamestate.Time + wp.worstReloadFinish;
						}
						return;
					}

					if (wa.clipAmmunition < wp.clipCapacity && par.backAmmunition > 0)
					{
						// endTime is counted from countTime, so the whole reload takes
						// startReloadTime plus worstReloadFinish ticks from now. Example: Time
						// 100, start 20, finish 40 gives countTime 120 and endTime 160.
						re.countTime = (int)gamestate.Time + wp.startReloadTime;
						re.endTime = re.countTime + wp.worstReloadFinish;
						gamestate.tables.changingWeapon.Add(cu.weapon, new ChangingWeapon { state = ChangingState.Reload });
					}
				});
			};
#else
			return gamestate => query.Exec(gamestate, gamestate.inputActions, gamestate.tables, gamestate.tables, ProcessStartReloadingWeapon);
#endif
		}

		[ProcessorMaker(ProcessorName.CancelReloadingWeapon)]
		public static Action<GameState> MakeProcessorCancelReloadingWeapon(QueryExecutor queryExecutor)
		{
			// query per partition
			var query =  new Query()
				.Join<InputActionTables>()
				.Components<CancelReloadingWeapon, InputAction>(ts => ts.cancelReloadingWeapon, ts => ts.inputAction)
				.Join<GameStateTables>(ts => ts.inputAction, c => c.character)
				.Components<CharacterSheetParams, CurrentWeapon>(ts => ts.characterSheetParams, ts => ts.currentWeapon)
				.Join<GameStateTables>(ts => ts.currentWeapon, c => c.weapon)
				.Components<Reloading>(ts => ts.reloading).Prepare(queryExecutor);
				
#if REPEATED_COPY
			return gamestate =>
			{
				query.Exec(gamestate, gamestate.inputActions, gamestate.tables, gamestate.tables, (_0, _1, _2, _3, _4, reloading) =>
				{
					reloading.state = (byte)ReloadingState.Reset;
				});
			};
#else
			return gamestate => query.Exec(gamestate, gamestate.inputActions, gamestate.tables, gamestate.tables, ProcessCancelReloadingWeapon);
#endif
		}
	}
}
