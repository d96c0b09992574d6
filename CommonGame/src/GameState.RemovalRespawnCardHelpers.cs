/*
 * Gameplay-state helpers for one step of entity bookkeeping: turning deaths into corpses and
 * respawn permissions, tearing down a destroyed avatar's items and effects, building card stat
 * modifiers, initialising newly spawned avatars, forging mega cards and accumulating per-client
 * scores. Each helper holds prepared ES queries and runs them against the GameState passed in,
 * usually from inside another query's callback. Several helpers own a reusable IdTables that is
 * cleared and refilled with one id before an inner query, so that inner query only matches rows
 * joined to that id. Removals of primary rows go through DeferredDeleter instances that must be
 * assigned before use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BEPUphysics;
using BEPUutilities;
using Common.Game.Physics;
using ES;
using Regeneration = Common.Game.Regeneration;

namespace Common.Game
{
	public partial class GameState
	{
		private sealed class CorpseRemover
		{
			public DeferredDeleter deleterCorpse;

			internal void Process(GameState gs, ulong id, ref Corpse corpse)
			{
				// Hands the corpse's entity id to the corpse deleter; the corpse component itself
				// is not read.
				deleterCorpse.Delete(id);
			}
		}

		private sealed class Respawn
		{
			public ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<Death>.Entity2JoinTo1By1<GameStateTables>.E2Components2cc<Avatar, Transformation>.Prepared query;

			public ES.IdTables idTables;
			public ES.Query.Entity1JoinTo0By0<UserTables>.E1Components1f<Equipped>.Entity2JoinTo1By1<UserTables>.E2Components1c<Possession>.Entity3JoinTo2By1<IdTables>.E3Components1c<ES.EmptyIdComponent>.Prepared queryPrimaryWeapon;

			public ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<SpawnZone>.Prepared spawnZoneQuery;

			internal void ProcessDeaths(GameState gamestate)
			{
				// Runs once per Death row joined to its avatar's Avatar and Transformation, and
				// queues the avatar for destruction while leaving a corpse behind.
				query.Exec(gamestate, gamestate.tables, gamestate.tables, (gs, deathID, ref death, avatarID, ref avatar, ref transformation) =>
				{
					// The corpse expires 7 ToTicks units after now.
					gs.tables.corpse.Add(avatarID, new Corpse { destroyTime = gs.Time + (7).ToTicks(), dmgType = death.dmgType });
					gs.tables.destroyAvatar.Add(avatarID, default(DestroyAvatar));
					// Keyed by client, not avatar. With Time = T, respawn is allowed from T+3 and
					// forced at T+3+15 = T+18, all in ToTicks units.
					gs.tables.allowRespawn.Add(avatar.client, new AllowRespawn { afterTime = gs.Time + (3).ToTicks(), autoRespawnTime = gs.Time + (3).ToTicks() + (15).ToTicks() });
					if (gs.matchState.matchState.GetCopy(1ul).matchMode == MatchMode.Gameplay)
					{
						var client = default(Client);
						// Only in Gameplay mode and only if the client row still exists; the
						// shared idTables is reset to hold just that user id so the weapon query
						// is limited to that user's rows.
						if (gs.tables.client.TryGetCopy(avatar.client, ref client))
						{
							idTables.Clear();
							idTables.ids.Add(client.user);
							queryPrimaryWeapon.Exec(gamestate, gs.profiles, gs.profiles, idTables, ProcessPossessionCreated);
						}
					}
					// Copied into locals because the ref parameters avatar and transformation
					// cannot be captured by the inner lambda.
					var avatarTeam = avatar.team;
					var deathPos = transformation.position;
					spawnZoneQuery.Exec(gamestate, gs.tables, (gs2, zoneId, ref spawnZone) =>
					{
						// Marks every same-team zone whose radius, padded by 5, contains the death
						// point. Radius 10: a death 14 away gives 14 < 15 and marks the zone;
						// exactly 15 away does not.
						if (spawnZone.team == avatarTeam && Vector3.Distance(deathPos, spawnZone.position) < spawnZone.radius + 5f)
						{
							spawnZone.deathTime = gs2.Time;
						}
					});
				});
			}
		}

		private sealed class Repair
		{
			public void ApplyRepair(ref PossessionDeterioration d, RepairItem r)
			{
				// Wear grows by the item's fragility, then is clamped so deterioration times
				// repairCost never exceeds costLimit. Example: 8 + 2 = 10, cost 5 gives 50 > limit
				// 40, so deterioration becomes 40 / 5 = 8.
				d.deterioration += r.fragility;
				if (d.deterioration * r.repairCost > r.costLimit)
				{
					// Division by r.repairCost: a zero cost makes the product zero,
					// so this branch is only reached with a nonzero cost unless costLimit is
					// negative.
					d.deterioration = r.costLimit / r.repairCost;
				}
			}

			public RepairItem repairItem;
		}


		private sealed class AvatarRemover
		{
			public DeferredDeleter mineDeleter;
			public DeferredDeleter beaconDeleter;
			public DeferredDeleter grenadeDeleter;

			public DeferredDeleter weaponHitDeleter;
			public DeferredDeleter weaponShotDeleter;

			/// <summary>
			/// These three start null and must be assigned before DeleteWeapon or DeleteEquipped
			/// run, or the Delete call throws NullReferenceException.
			/// </summary>
			public DeferredDeleter delWeapon = null;
			public DeferredDeleter equippedDeleter = null;
			public DeferredDeleter equippedPossessionDeleter = null;

			/// <summary>
			/// These handlers receive rows joined to a DestroyAvatar marker; each passes the
			/// matched entity id to its own deleter and ignores the joined components.
			/// </summary>
			internal void DeleteMineBag(GameState gs, ulong equippedItemID, ref MineBag mineBag, ref EquippedItem equippedItem, ulong avatarID, ref DestroyAvatar destroyAvatar)
			{
				mineDeleter.Delete(equippedItemID);
			}

			internal void DeleteBeaconBag(GameState gs, ulong equippedItemID, ref BeaconBag beaconBag, ref EquippedItem equippedItem, ulong avatarID, ref DestroyAvatar destroyAvatar)
			{
				beaconDeleter.Delete(equippedItemID);
			}

			internal void DeleteGrenadeBag(GameState gs, ulong equippedItemID, ref GrenadeBag grenadeBag, ref EquippedItem equippedItem, ulong avatarID, ref DestroyAvatar destroyAvatar)
			{
				grenadeDeleter.Delete(equippedItemID);
			}

			internal void DeleteWeaponHit(GameState gs, ulong id, ref WeaponHitEffect effect, ulong avatarID, ref DestroyAvatar destroyAvatar)
			{
				weaponHitDeleter.Delete(id);
			}

			internal void DeleteWeaponShot(GameState gs, ulong id, ref WeaponShotEffect effect, ulong avatarID, ref DestroyAvatar destroyAvatar)
			{
				weaponShotDeleter.Delete(id);
			}

			internal void DeleteWeapon(GameState gs, ulong weaponID, ref Weapon weapon, ulong avatarID, ref DestroyAvatar destroy)
			{
				// Besides the deferred weapon delete, the weapon's per-weapon state rows are
				// deleted from their tables directly, and every WeaponMod row pointing at this
				// weapon is removed.
				delWeapon.Delete(weaponID);
				gs.tables.weaponAmmo.Delete(weaponID);
				gs.tables.weaponTrigger.Delete(weaponID);
				gs.tables.reloading.Delete(weaponID);
				gs.tables.changingWeapon.Delete(weaponID);
				gs.tables.weaponMod.RemoveAll(c => c.weapon == weaponID);
			}

			internal void DeleteEquipped(GameState gs, ulong equippedID, ref EquippedItem equipped, ulong avatarID, ref DestroyAvatar destroy)
			{
				// The equipped item and its possession link share one entity id, so the same id
				// goes to both deleters.
				equippedDeleter.Delete(equippedID);
				equippedPossessionDeleter.Delete(equippedID);
			}
		}

		private sealed class CharSheetParamCard
		{
			public ES.Query.Entity1JoinTo0By0<CardTables>.E1Components1c<Card>.Prepared cardQuery;
			public ES.IdTables workingCard;
			public ES.Query.Entity1JoinTo0By0<CardTables>.E1Components1c<ModifierValue>.Entity2JoinTo1By1<IdTables>.E2Components1c<ES.EmptyIdComponent>.Entity3JoinTo1By1<CardTables>.E3Components2cf<CharSheetParamName, CharSheetParamOperator>.Prepared modAddQuery;
			public ES.Query.Entity1JoinTo0By0<CardTables>.E1Components1c<ModifierValue>.Entity2JoinTo1By1<IdTables>.E2Components1c<ES.EmptyIdComponent>.Entity3JoinTo1By1<CardTables>.E3Components2cf<CharSheetParamName, CharSheetParamOperator>.Prepared modMultQuery;

			/// <summary>
			/// Builds one compiled action per card that rewrites CharacterSheetParams in place: all
			/// additive modifiers first, then all multiplicative ones. Example: field 10 with add 5
			/// and mult 2 gives (10 + 5) * 2 = 30. The outer query gets a null state, so the inner
			/// queries use the gameState field, which must be set first.
			/// </summary>
			internal void RegenerateCardActionEmit(CardTables cardTables)
			{
				cardQuery.Exec<GameState>(null, cardTables, (gs, cardID, ref card) =>
				{
					// Restricts the modifier joins below to the current card only.
					workingCard.ids.Clear();
					workingCard.ids.Add(cardID);

					// A void method taking CharacterSheetParams by ref; the card id and name go
					// into its method name, and visibility checks are skipped.
					var method = new System.Reflection.Emit.DynamicMethod("DoCardAction" + cardID + card.name, null, new[] { typeof(CharacterSheetParams).MakeByRefType() }, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule, true);
					var generator = method.GetILGenerator();

					modAddQuery.Exec(gs, cardTables, workingCard, gameState.cards, (gs2, modId, ref modAdd, cid, ref crd, charSheetParamNameId, ref charSheetPramName, ref oper) =>
						{
							// The parameter name must match a public field of
							// CharacterSheetParams; Ldc_R4 means that field must be a float.
							var csField = typeof(CharacterSheetParams).GetField(charSheetPramName.name);
							// Argument 0 is loaded twice: once as the Stfld target address, once
							// to read the field's current value.
							generator.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
							generator.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
							generator.Emit(System.Reflection.Emit.OpCodes.Ldfld, csField);
							generator.Emit(System.Reflection.Emit.OpCodes.Ldc_R4, modAdd.value);
							generator.Emit(System.Reflection.Emit.OpCodes.Add);
							generator.Emit(System.Reflection.Emit.OpCodes.Stfld, csField);

						});

					modMultQuery.Exec(gs, cardTables, workingCard, gameState.cards, (gs2, modId, ref modMult, cid, ref crd, charSheetParamNameId, ref charSheetPramName, ref oper) =>
					{
						var csField = typeof(CharacterSheetParams).GetField(charSheetPramName.name);
						generator.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
						generator.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
						generator.Emit(System.Reflection.Emit.OpCodes.Ldfld, csField);
						generator.Emit(System.Reflection.Emit.OpCodes.Ldc_R4, modMult.value);
						generator.Emit(System.Reflection.Emit.OpCodes.Mul);
						generator.Emit(System.Reflection.Emit.OpCodes.Stfld, csField);
					});

					generator.Emit(System.Reflection.Emit.OpCodes.Ret);
					// Replaces any earlier action stored for this card.
					gameState.cardModificatorActions[cardID] = (CardModificatorDelegate)method.CreateDelegate(typeof(CardModificatorDelegate));
				});

			}

			public GameState gameState;
			/// <summary>
			/// Builds the same per-card modifiers without emitting IL: each modifier becomes a
			/// static DoAdd&lt;name&gt; or DoMult&lt;name&gt; method from the generated assembly
			/// plus its value. The two lists are parallel, so the delegate at index i is called
			/// with the value at index i. Example: add 5 then mult 2 on one field gives two
			/// delegates and the values [5, 2].
			/// </summary>
			internal void RegenerateCardActionDelegate(CardTables cardTables)
			{
				cardQuery.Exec<GameState>(null, cardTables, (gs, cardID, ref card) =>
				{
					workingCard.ids.Clear();
					workingCard.ids.Add(cardID);

					var actionList = new List<GameState.CardFieldProcessorDelegate>();
					var paramList = new List<float>();

					modAddQuery.Exec(gs, cardTables, workingCard, gameState.cards, (gs2, modId, ref modAdd, cid, ref crd, charSheetParamNameId, ref charSheetParamName, ref oper) =>
					{
						var methodInfo =
						  Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").
							 GetMethod("DoAdd" + charSheetParamName.name, new[] { typeof(CharacterSheetParams).MakeByRefType(), typeof(float) });
						
						if (methodInfo == null)
						{
							// A parameter name with no matching generated method aborts
							// regeneration with an exception.
							throw new Exception("Cannot find card add modifier action for " + charSheetParamName.name);
						}
						actionList.Add((CardFieldProcessorDelegate)Delegate.CreateDelegate(typeof(CardFieldProcessorDelegate), methodInfo));
						paramList.Add(modAdd.value);
					});

					modMultQuery.Exec(gs, cardTables, workingCard, gameState.cards, (gs2, modId, ref modMult, cid, ref crd, charSheetParamNameId, ref charSheetParamName, ref oper) =>
					{
						var methodInfo =
						  Type.GetType("ILGenerated.ILGenerated, CommonGameGeneratedAssembly").
							 GetMethod("DoMult" + charSheetParamName.name, new[] { typeof(CharacterSheetParams).MakeByRefType(), typeof(float) });
						
						if (methodInfo == null)
						{
							throw new Exception("Cannot find card mult modifier action for " + charSheetParamName.name);
						}
						actionList.Add((CardFieldProcessorDelegate)Delegate.CreateDelegate(typeof(CardFieldProcessorDelegate), methodInfo));
						paramList.Add(modMult.value);
					});

					gameState.cardModificatorActions2[cardID] = actionList;
					gameState.cardModificatorParams2[cardID] = paramList;
				});
			}
		}

		private sealed partial class GameStateQueries
		{
			public ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<CreateAvatar>.Entity2JoinTo1By1<GameStateTables>.E2Components1c<CharacterSheetParams>.Prepared querySpawn;
			public ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2cc<WeaponAmmo, CharacterSheetParams>.Prepared queryWeapon;
			public ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2cc<MineBag, EquippedItem>.Prepared queryMine;
			public ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2cc<BeaconBag, EquippedItem>.Prepared queryBeacon;
			public ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components3ccc<GrenadeBag, EquippedItem, EquippedPossesion>.Entity2JoinTo1By3<UserTables>.E2Components1c<Possession>.Prepared queryGrenade;

			internal void CreateSpawnQuery(GameState gamestate)
			{
				var tables = gamestate.tables;
				// No pending CreateAvatar rows means nothing is done, including the weapon ammo
				// pass below.
				if (tables.createAvatar.count == 0)
					return;
				var profiles = gamestate.profiles;
				var items = gamestate.items;
				// Each CreateAvatar row joins to the CharacterSheetParams of the avatar id it
				// names, and all per-avatar runtime components are created from those params.
				querySpawn.Exec(gamestate, tables, tables, (gs, gsid, ref spawn, aid, ref charSheetParams) =>
				{
					// Health and armour are truncated to int, so a health of 99.7 gives hp and
					// maxHp 99, and both start full.
					tables.health.Add(aid, new Health { hp = (int)charSheetParams.health, maxHp = (int)charSheetParams.health, ap = (int)charSheetParams.armour, maxAp = (int)charSheetParams.armour });
					tables.regeneration.Add(aid, new Regeneration { nextTick = 0, paused = false});
					tables.endurance.Add(aid, new Endurance { endurance = charSheetParams.endurance });
					tables.jumpCooldown.Add(aid, new JumpCooldown { power = 1f });
					tables.shootCooldown.Add(aid, new ShootCooldown { value = 1f });
					// The yaw used for rotationAngle and Look is the Y Euler angle of the spawn
					// rotation; pitch starts level.
					tables.transformation.Add(aid, new Transformation { position = spawn.position, rotation = spawn.rotation, rotationAngle = spawn.rotation.ToEuler().Y });
					tables.look.Add(aid, new Look { dir = spawn.rotation, yaw = spawn.rotation.ToEuler().Y, pitch = 0 });
					tables.hands.Add(aid, new Hands { state = Hands.State.ShowWeapon, endTime = gs.Time + (2).ToTicks() });
					tables.aiming.Add(aid, new Aiming { normalizedTime = 0 });
					// Uses the first character controller description; First throws if that table
					// is empty, as does the mannequin lookup when no HumanoidStand description
					// exists.
					var charController = gs.phyDescTables.characterController.First();
					tables.characterController.Add(aid, new CharacterController { lookRotation = spawn.rotation });
					gs.tables.characterControllerDesc.Add(aid, new CharacterControllerDesc{controller=charController});
					
					tables.bodyVelocity.Add(aid);
					tables.mannequin.Add(aid, new Mannequin
						{
							mannequinDesc = gs.phyDescTables.mannequinDesc.First(a => a.type == MannequinType.HumanoidStand)
						});
					// Counts are copied out because charSheetParams is a ref parameter the inner
					// lambdas cannot capture. Each inner query scans every bag and refills only
					// those equipped by this avatar.
					var charSheetParamMineCount = charSheetParams.mineCount;
					queryMine.Exec(gamestate, tables, (gs2, mineID, ref mineBag, ref equippedItem) =>
					{
						if (equippedItem.avatar == aid)
						{
							mineBag.amount = (int)charSheetParamMineCount;
						}
					});
					var charSheetParamBeaconCount = charSheetParams.beaconCount;
					queryBeacon.Exec(gamestate, tables, (gs2, beaconID, ref beaconBag, ref equippedItem) =>
					{
						if (equippedItem.avatar == aid)
						{
							beaconBag.amount = (int)charSheetParamBeaconCount;
						}
					});
					var charSheetParamGrenadeCount = charSheetParams.grenadeCount;
					queryGrenade.Exec(gamestate, tables, profiles, (gs2, grenadeID, ref grenadeBag, ref equippedItem, ref equippedPossesion, possessionId, ref possession) =>
					{
						if (equippedItem.avatar == aid)
						{
							// Grenades are refilled only while the linked possession still has a
							// positive amount.
							if (possession.amount > 0)
							{
								grenadeBag.amount = (int)charSheetParamGrenadeCount;
							}
						}
					});
				});
				var deleterCharSheetParams = tables.GetDeferredDeleter(tables.characterSheetParams);
				var deleterCardsToUse = tables.GetDeferredDeleter(tables.cardsToUse);
				// Every weapon that carries both ammo and sheet params gets its clip and inventory
				// ammo from those params, then both its params and its cards-to-use rows are
				// passed to deleters.
				queryWeapon.Exec(gamestate, tables, (gs2, weaponID, ref wpAmmo, ref weaponCharSheetParams) =>
				{
					wpAmmo.ammoInClip = (uint)weaponCharSheetParams.weaponAmmoInClip;
					wpAmmo.ammoInInventory = (uint)weaponCharSheetParams.weaponAmmoInInventory;
					deleterCharSheetParams.Delete(weaponID);
					deleterCardsToUse.Delete(weaponID);
				});
				// Spawn requests and loadout requests are cleared after they have been handled.
				tables.createAvatar.Clear();
				tables.equipAvatarLoadout.Clear();
			}
		}

		private sealed class CardModificatorQueries
		{
			internal void CreateMegaCardFor(GameState gamestate)
			{
				// Nothing is done when there are no forge requests, so Version only changes when
				// pieces were added.
				if (gamestate.tables.forgeMegaCardWeapon.Empty())
					return;
				// For each forge request, the forged item becomes the first piece of the mega card
				// named by the request id.
				queryMegaWeaponItems.Exec(gamestate, gamestate.tables, (gs, megaID, ref forgeMegaCard) =>
				{
					var pieceID = gs.megaCards.megaCardEntity.Next();
					gs.megaCards.megaCardPiece.Add(pieceID, new MegaCardPiece { megaCard = megaID, pieceCard = forgeMegaCard.item });

					// The shared id filter is set to the item so only that item's upgrade cards
					// match.
					idTables.ids.Clear();
					idTables.ids.Add(forgeMegaCard.item);
					int weaponLevel = forgeMegaCard.level;
					queryUpgrades.Exec(gamestate, gs.cards, this.idTables, (gs2, cardID, ref level, emptyID, ref empty) =>
					{
						// Includes upgrades up to and including the forge level: level 3 with
						// upgrades at 1, 3 and 4 adds pieces for 1 and 3.
						if (level.level <= weaponLevel)
						{
							var pieceRId = gs.megaCards.megaCardEntity.Next();
							gs2.megaCards.megaCardPiece.Add(pieceRId, new MegaCardPiece { megaCard = megaID, pieceCard = cardID });
						}
					});

					// Then the filter is switched to the weapon, and each mod attached to it
					// becomes a piece as well.
					idTables.ids.Clear();
					idTables.ids.Add(forgeMegaCard.weapon);
					queryMods.Exec(gamestate, gs.tables, this.idTables, (gs2, modID, ref mod, emptyID, ref empty) =>
					{
						var pieceMId = gs.megaCards.megaCardEntity.Next();
						gs2.megaCards.megaCardPiece.Add(pieceMId, new MegaCardPiece { megaCard = megaID, pieceCard = mod.mod });
					});
					// Cleared so no id is left in the shared filter for the next request.
					idTables.ids.Clear();
				});
				gamestate.tables.forgeMegaCardWeapon.Clear();
				// Requests are cleared so each is forged once; the version bump tells readers of
				// megaCards that it changed.
				gamestate.megaCards.Version++;
			}

			public ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<ForgeMegaCardWeapon>.Prepared queryMegaWeaponItems;

			public ES.IdTables idTables;

			public ES.Query.Entity1JoinTo0By0<CardTables>.E1Components1c<CardWeaponLevel>.Entity2JoinTo1By1<IdTables>.E2Components1c<ES.EmptyIdComponent>.Prepared queryUpgrades;

			public ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<WeaponMod>.Entity2JoinTo1By1<IdTables>.E2Components1c<ES.EmptyIdComponent>.Prepared queryMods;
		}

		private sealed class ScoreTracking
		{
			public ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<Avatar>.Entity2JoinTo1By1<GameStateTables>.E2Components1c<Client>.Entity3JoinTo2ByID<MatchStateTables>.E3Components1c<ClientScore>.Prepared queryScore;

			public IdTables tmpIdList;

			public ES.Query.Entity1JoinTo0By0<InputActionTables>.E1Components2cc<MoveAction, InputAction>.Entity2JoinTo1By2<ES.IdTables>.E2Components1c<ES.EmptyIdComponent>.Prepared queryJump;

			internal void CalculateAvatarScore(GameState gamestate)
			{
				if (!IsScoringEnabled(gamestate))
					return;
				// Runs once per call for each avatar joined to its client and that client's live
				// score; the distances add the current speed per call, not a measured
				// displacement.
				queryScore.Exec(gamestate, gamestate.tables, gamestate.tables, gamestate.matchState, (gs, avatarID, ref avatar, clientID, ref client, scoreID, ref liveScore) =>
				{
					var bodyVelocity = gs.tables.bodyVelocity.GetCopy(avatarID);
					var velocityMagnitude = bodyVelocity.linearVelocity.Length();
					var characterState = gs.tables.characterState.GetCopy(avatarID);
					if (characterState.move == CharacterState.Move.Run)
						liveScore.runDistance += velocityMagnitude;
					else if (characterState.move == CharacterState.Move.Walk)
						liveScore.walkDistance += velocityMagnitude;
					// Checked separately from run and walk, so an airborne running avatar adds to
					// both runDistance and flyDistance.
					if (characterState.ground == CharacterState.Ground.off)
						liveScore.flyDistance += velocityMagnitude;
					// Aim and crouch times count calls, one per call while in that state.
					if (characterState.aim == CharacterState.Aim.Aim)
						liveScore.aimTime++;
					if (characterState.body == CharacterState.Body.Crouch)
						liveScore.crouchTime++;

					// Limits the jump query to input actions of this avatar.
					tmpIdList.Clear();
					tmpIdList.ids.Add(avatarID);
					// Counted in a local because liveScore is a ref parameter the inner lambda
					// cannot capture, then written back once.
					var jumpCount = liveScore.jumpCount;
					queryJump.Exec(gamestate, gs.inputActions, tmpIdList, (gs2, actionID, ref moveAction, ref inputAction, avID, ref empty) =>
					{
						if (moveAction.jump)
							jumpCount += 1;
					});
					liveScore.jumpCount = jumpCount;
				});
			}
		}

		private sealed partial class InputProcessor
		{
			public IdTables tmpIdList;

			/// <summary>
			/// Joins a set of entity ids to each one's controller, state, cooldown, sheet params
			/// and current weapon, then to that weapon's ammo, reload and weapon-change rows.
			/// </summary>
			public ES.Query.Entity1JoinTo0By0<ES.IdTables>.E1Components1c<ES.EmptyIdComponent>.Entity2JoinTo1ByID<GameStateTables>.E2Components5ccccc<CharacterController, CharacterState, ShootCooldown, CharacterSheetParams, CurrentWeapon>.Entity3JoinTo2By5<GameStateTables>.E3Components4cccc<Weapon, WeaponAmmo, Reloading, ChangingWeapon>.Prepared query;

			/// <summary>
			/// The mine, beacon and grenade queries join an equipped bag to an id filter and to the
			/// item definition for its type.
			/// </summary>
			public ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2cc<MineBag, EquippedItem>.Entity2JoinTo1By2<IdTables>.E2Components1c<ES.EmptyIdComponent>.Entity3JoinTo1By2<ItemTables>.E3Components1c<Common.Mine>.Prepared queryMine;

			public ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2cc<BeaconBag, EquippedItem>.Entity2JoinTo1By2<IdTables>.E2Components1c<ES.EmptyIdComponent>.Entity3JoinTo1By2<ItemTables>.E3Components1c<Common.Beacon>.Prepared queryBeacon;

			public ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2cc<GrenadeBag, EquippedItem>.Entity2JoinTo1By2<IdTables>.E2Components1c<ES.EmptyIdComponent>.Entity3JoinTo1By2<ItemTables>.E3Components1c<Common.Grenade>.Prepared queryGrenade;
		}
	}
}
