using System;
using System.Diagnostics;
using ES;
using BEPUphysics;
using BEPUphysics.Materials;
using Common.Game.Physics;

namespace Common.Game
{
	public partial class GameState
	{
		// Pickup distance
		public const float pickupDistanceH = 0.9f;
		/// <summary>
		/// The vertical pickup reach is twice the horizontal one, 1.8 against 0.9.
		/// </summary>
		public const float pickupDistanceV = 1.8f; 
		
		#region aux temporary fields, don't save these, and it's better to make them thread static, cached fields
		/// <summary>
		/// These are ThreadStatic, so each thread sees its own null until it assigns one. They are
		/// not part of the saved state.
		/// </summary>
		[ThreadStatic]
		private static ulong[] bodyStateID;
		[ThreadStatic]
		private static ulong[] moveStateID;
		[ThreadStatic]
		private static ulong[] aimStateID;
		[ThreadStatic]
		private static ulong[] weaponStateID;
		#endregion

		private System.Action<CardTables> generateCardsActions;

		#region persistent data
		public static bool usePregeneratedCardActions = false;

		public GameStateTables           tables;
		public Common.Game.Physics.PhyDescTables phyDescTables;
		public UserTables profiles;
		public ItemTables items;
		public CardTables cards;
		public MatchStateTables matchState;
		public InputActionTables inputActions;
		public NavAgentTables navTables;
		
		public AchievementTables pendingAchievements;
		public AchievementTables grantedAchievements;
		public CardTables megaCards;
		public TableComparer     comparer;
		#endregion

		private const float HitIndicatorDuration = 2.0f; // secs
		private const float DamageMarkerDuration = 3.0f; // secs

		public const int HZ = 30;
		/// <summary>
		/// Each tick is 1000 / 30 ms, and TickDurationSec is the same value in seconds.
		/// </summary>
		public const float TickDurationMs = 33.333332f;
		public const float TickDurationSec = 0.033333335f;
		public const int TimeBits = 24;
		public const int MaxTime = 8379608;
		/// <summary>
		/// The match length limit in ticks sits just below MaxTime, so match ticks stay within that
		/// time range.
		/// </summary>
		public const int MaxMatchDurationTicks = 8370608;


		[ProcessorMaker(ProcessorName.ScoreAttacks)]
		public static Action<GameState> MakeProcessorScoreAttacks(QueryExecutor queryExecutor)
		{
			var scoreAttackQuery = new Query()
				.Join<GameStateTables>().Components<Damage>(ts => ts.damage, c => c.dmgType == Damage.DamageType.Shot)
				.Prepare(queryExecutor);
				
#if REPEATED_COPY
			return gamestate =>
			{
				scoreAttackQuery.Exec(gamestate, gamestate.tables, (d1, gs, tables) =>
				{
					// Attacks without a score counter are skipped, so only tracked attacks gain
					// score.
					if(!tables.scoreCounter.HasIndex(d1.attack))
						return;
						
					bool isOnline = tables.inputAction.HasIndex(d1.attacker);
					Debug.Assert(isOnline || gs.IsAi(d1.attacker));

					// Only attacks whose attacker has no input action count; the assert above
					// expects every such attacker to be AI.
					if(isOnline) // only score AI targets
						return;

					// Shot damage is stored as a negative amount, so it is negated here to add a
					// non-negative value to the score.
					float targetDmg = -d1.amount;
					Debug.Assert(targetDmg >= 0);

					tables.scoreCounter.Write(d1.attack).Score += targetDmg;
				});	
			};
#else
			return gamestate => scoreAttackQuery.Exec(gamestate, gamestate.tables, ad.ly.RecordAttack);
#endif
		}
		
		[ProcessorMaker(ProcessorName.AchievementsForKill)]
		public static Action<GameState> MakeProcessorAchievementsForKill(QueryExecutor queryExecutor)
		{
			var queryKiller = new Query()
				.Join<GameStateTables>().Components<Death>(ts => ts.death)
				.Join<GameStateTables>(ts => ts.death, c => c.killerAvatar)
				.Components<CharacterState, Avatar>(ts=>ts.characterState, ts=>ts.avatar)
				.Join<MatchStateTables>(ts=>ts.avatar, c=>c.client)
				.Components<ClientScore, ClientScore, ClientMetaData>(ts=>ts.liveScore, ts=>ts.totalScore, ts=>ts.clientMetaData)
				.JoinTo2<MatchStateTables>(ts => ts.avatar, c => c.team)
				.Components<TeamScore>(ts => ts.teamScore)
				.Prepare(queryExecutor);
			
			var queryDeath = new Query()
				.Join<GameStateTables>().Components<Death>(ts => ts.death)
				.Join<GameStateTables>(ts => ts.death, c => c.victim)
				.Components<Avatar>(ts => ts.avatar)
				.Join<MatchStateTables>(ts=>ts.avatar, c=>c.client)
				.Components<ClientScore, ClientMetaData>(ts=>ts.liveScore, ts=>ts.clientMetaData)
				.Prepare(queryExecutor);
			
			var queryAttack = new Query()
				.Join<GameStateTables>().Components<Attack>(ts => ts.attack)
				.Prepare(queryExecutor);
			
			var queryWeapon = new Query()
				.Join<UserTables>().Components<Equipped>(ts=>ts.equipped, c=>c.slot == EquipmentSlot.Weapon)
				.Join<UserTables>(ts=>ts.equipped, c=>c.possession)
				.Components<Possession>(ts=>ts.possession)
				.Join<IdTables>(ts => ts.possession, c => c.account)
				.Components<EmptyIdComponent>(ts=>ts.ids)
				.Prepare(queryExecutor);
			
			Action<GameState>[] grantProcessors = {
				MakeProcessorGrantAchievement<Kill>(queryExecutor, ts => ts.kill),
				MakeProcessorGrantAchievement<DoubleKill>(queryExecutor, ts => ts.doubleKill),
				MakeProcessorGrantAchievement<TripleKill>(queryExecutor, ts => ts.tripleKill),
				MakeProcessorGrantAchievement<QuadrupleKill>(queryExecutor, ts => ts.quadrupleKill),
				MakeProcessorGrantAchievement<MultiKill>(queryExecutor, ts => ts.multiKill),
				MakeProcessorGrantAchievement<ZombieKill>(queryExecutor, ts => ts.zombieKill),
				MakeProcessorGrantAchievement<Rescuer>(queryExecutor, ts => ts.rescuer),
				MakeProcessorGrantAchievement<BackStab>(queryExecutor, ts => ts.backStab),
				MakeProcessorGrantAchievement<JumpKill>(queryExecutor, ts => ts.jumpkill),
				MakeProcessorGrantAchievement<FarKill>(queryExecutor, ts => ts.farKill),
				MakeProcessorGrantAchievement<FirstKill>(queryExecutor, ts => ts.firstKill),
				MakeProcessorGrantAchievement<AssistKill>(queryExecutor, ts => ts.assistKill),
				MakeProcessorGrantAchievement<RescueKill>(queryExecutor, ts => ts.rescueKill),
				MakeProcessorGrantAchievement<TeamKillForLife>(queryExecutor, ts => ts.teamKillForLife),
				MakeProcessorGrantAchievement<TeamKill>(queryExecutor, ts => ts.teamKill),
				MakeProcessorGrantAchievement<KingSlayer>(queryExecutor, ts => ts.kingSlayer),
				MakeProcessorGrantAchievement<HeadShot>(queryExecutor, ts => ts.headShot),
				MakeProcessorGrantAchievement<ComeBack>(queryExecutor, ts => ts.comeBack),
				MakeProcessorGrantAchievement<SelfKill>(queryExecutor, ts => ts.suicide),
				MakeProcessorGrantAchievement<DoubleHeadShot>(queryExecutor, ts => ts.doubleHeadShot),
				MakeProcessorGrantAchievement<Revenge>(queryExecutor, ts => ts.revenge),
			};
			
			IdTables tmpIdList = new IdTables();
			
#if REPEATED_COPY
			return gamestate =>
			{
				queryKiller.Exec(gamestate, gamestate.tables, (d1, deaths, states, avs1, cs1, myscore, ateam, mysteamscore) =>
				{
					// tmpIdList is shared by every kill in this pass. Its First() entry is the key
					// that all pending achievement writes below use, so the entry must exist
					// before the nested queries run.
					tmpIdList.ClearAll();
					tmpIdList.GetTable<EmptyIdComponent>().GetOrCreate(d1.id);
					
					// The loss counter is incremented before the nested checks, so comparisons
					// against Lost further down see the value that already includes this death.
					var killedMylostscore = gamestate.tables.liveScore.CopyOnWrite(deaths.lastHitDealer);
					killedMylostscore.Lost += 1;
					var clientvictim = gamestate.tables.liveScore.ReadOnly(deaths.lastHitDealer);
					var killer = avs1.client;
					
					// Score and achievements are only processed when the killer avatar has a
					// client. A death without one is only removed, so its loss counts once.
					if(killer != 0)
					{
						var killerUser = gamestate.tables.client.GetCopy(killer).user;
						// Kill value is 20 for a bullet hit and 10 otherwise, doubled when the
						// killer is jumping. Example: a bullet kill in mid-jump is worth 40 to
						// both the client and team score.
						var valueKillBy = ((deaths.bulletHit) ? 20 : 10) * ((states.state == CharacterState.State.Jump) ? 2 : 1);
						var scoretable1 = gamestate.tables.liveScore.CopyOnWrite(killer);
						scoretable1.Score += (ulong)valueKillBy;
						var team1 = ateam.team;
						var teamscore = gamestate.tables.teamScore.CopyOnWrite(team1);
						teamscore.Score = teamscore.Score + (ulong)valueKillBy;
	
						queryDeath.Exec(gamestate, gamestate.tables, (d2, deathtype, avs, cs, myvicscore, vicscoreboard2) =>
						{
							if(avs == avs1)
							{
								myvicscore.VictimizingKill = d1.id;
							}
							
							//add to pending achievements
							queryAttack.Exec(gamestate, gamestate.tables, (a1) =>
							{
								if(a1.attack != d1.attack)
									return;
									
								if(cs.weaponClass == Weapon.WeaponClass.Sword)
								{
									gamestate.megaCards.This().weaponMastery = CalculateMegaCard(MegaCardType.WeaponMastery, 
												gamestate.megaCards.This().weaponMastery, gamestate, MegaCardParameterName.SwordAttackValue,
												a1.amount, true);
								}

								if(cs.weaponClass == Weapon.WeaponClass.LightArms)
									gamestate.pendingAchievements.rifleMaster.Write(tmpIdList.First().id).Add(false);
									
								if(cs.weaponClass == Weapon.WeaponClass.HeavyArms)
								{
									gamestate.pendingAchievements.heavyWeaponExpert.Write(tmpIdList.First().id).Add(false);
									gamestate.megaCards.This().heavyHitter = CalculateMegaCard(MegaCardType.HeavyHitter, 
												gamestate.megaCards.This().heavyHitter, gamestate, MegaCardParameterName.BigGunAttackValue,
												a1.amount, true);
								}
								
								if(cs.weaponClass == Weapon.WeaponClass.Sidearms)
									gamestate.pendingAchievements.handGunExpert.Write(tmpIdList.First().id).Add(false);
									
								if(d2.slot == MeleeDeath.Standing)
								{
									gamestate.pendingAchievements.standingKill.Write(tmpIdList.First().id).Add(false);
									if(cs.weaponClass == Weapon.WeaponClass.Sword)
										gamestate.pendingAchievements.swordAnime.Write(tmpIdList.First().id).Add(false);
								}
								
								if(vicscoreboard2.Lost == 0)
								{
									gamestate.pendingAchievements.firstKill.Write(tmpIdList.First().id).Add(false);
									gamestate.matchState.GetNewFirstAttacker().client = gamestate.numberScheme.GetId(killer);
								}
								
								if(states.state == CharacterState.State.Sprint)
									gamestate.pendingAchievements.sprintKill.Write(tmpIdList.First().id).Add(false);
									
								if(d1.sequence != 0)
								{
									gamestate.pendingAchievements.comboCounter.Write(tmpIdList.First().id).Add(d1.sequence);
									if(d1.sequence == 3)
									{
										gamestate.pendingAchievements.multiKill.Write(tmpIdList.First().id).Add(false);
									}
								}
								
								if((1 | (int)d1.slot) > 0)
									gamestate.pendingAchievements.hitDetails.Write(tmpIdList.First().id).Add((uint)d1.slot);
								
								if(killedMylostscore.Lost == 25)
									gamestate.pendingAchievements.hitman.Write(tmpIdList.First().id).Add(false);
								
								if(clientvictim.Lost == 0)
								{
									gamestate.pendingAchievements.rookieKillerCounter.Write(tmpIdList.First().id).Add(false);
									if(avs1.cameFromGate)
										gamestate.pendingAchievements.blockBuilder.Write(tmpIdList.First().id).Add(false);
								}
								
								if(vicscoreboard2.ChainedKill == d1.id)
								{
									vicscoreboard2.ChainedKill = 0;
									gamestate.pendingAchievements.revenge.Write(tmpIdList.First().id).Add(false);
								}
									
								if(killedMylostscore.Lost == 0)
									gamestate.pendingAchievements.thanksForCoinsCounter.Write(tmpIdList.First().id).Add(false);
							
								if(myscore.Score == 0)
									gamestate.pendingAchievements.bitchSlapper.Write(tmpIdList.First().id).Add(false);
									
								if(d2.wallHit)
								{
									gamestate.pendingAchievements.wallHit.Write(tmpIdList.First().id).Add(false);
									if(myscore.Score == 100)
										gamestate.pendingAchievements.dinnerAndADance.Write(tmpIdList.First().id).Add(false);
								}
										
								if(cs.weaponClass == Weapon.WeaponClass.Handmade)
								{
									gamestate.pendingAchievements.swordAnime.Write(tmpIdList.First().id).Add(false);
									gamestate.pendingAchievements.gravityMaster.Write(tmpIdList.First().id).Add(false);
								}
									
								if(states.state == CharacterState.State.Jump)
								{
									gamestate.pendingAchievements.airborneKill.Write(tmpIdList.First().id).Add(false);
									if(d2.slot == MeleeDeath.Standing)
										gamestate.pendingAchievements.goldenBlades.Write(tmpIdList.First().id).Add(false);
								}
									
								if(cs.weaponClass == Weapon.WeaponClass.LightArms && d2.bulletHit)
									gamestate.pendingAchievements.fancyWestern.Write(tmpIdList.First().id).Add(false);
									
								if(myscore.Score > 100 && d1.bulletHit)
									gamestate.pendingAchievements.aceFramer.Write(tmpIdList.First().id).Add(false);
								
									
							});
							
							//add to grant achievements
							queryWeapon.Exec(gamestate, gamestate.tables, (eq, possess, id) =>
							{
								// Only the killer's account is granted.
								if(id.id != killerUser)
									return;
								if(gamestate.tables.itemExtra.HasIndex(possess.item))
								{
									var avatarWeaponExtra = gamestate.tables.itemExtra.Read(possess.item);
									if(avatarWeaponExtra.Kills >= 20)
										gamestate.grantedAchievements.proficientWeaponCounter.Write(id.id).Add(false);
									gamestate.pendingAchievements.weaponModder.Write(tmpIdList.First().id).Add(false);
									
								}
								if(myscore.Score == 0)
							  		gamestate.grantedAchievements.bitchSlapper.Write(id.id).Add(ts => true);
									
								gamestate.grantedAchievements.chickenCounter.Write(id.id).Add(ts => true);
								gamestate.pendingAchievements.zombieWiper.Write(tmpIdList.First().id).Add(false);
								gamestate.megaCards.Write(id.id).zombieWiper = CalculateMegaCard(MegaCardType.ZombieWiper,
									gamestate.megaCards.This().zombieWiper, gamestate, MegaCardParameterName.ZombieKillValue,
									0, false);
									
								gamestate.pendingAchievements.mexicanRedemption.Write(tmpIdList.First().id).Add(false);
								gamestate.megaCards.Write(id.id).redemption = CalculateMegaCard(MegaCardType.Redemption,
									gamestate.megaCards.This().redemption, gamestate, MegaCardParameterName.RedemptionKillValue,
									0, false);
								
							});

						});
						
						// The grant processors run after all pending entries for this kill are
						// written, and before those entries are removed below, so each one can
						// still read what was queued.
						foreach(var grant in grantProcessors)
							grant(gamestate);
						
						// Removing the death and character state ends processing of this kill, so
						// later passes do not score it again.
						gamestate.tables.death.DeleteComponents(d1.id);
						gamestate.tables.characterState.DeleteComponents(d1.id);
						gamestate.pendingAchievements.assistKill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.rescueKill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.teamKillForLife.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.teamKill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.kingSlayer.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.kill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.doubleKill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.tripleKill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.quadrupleKill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.multiKill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.zombieKill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.rescuer.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.backStab.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.jumpkill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.farKill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.firstKill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.headShot.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.comeBack.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.doubleHeadShot.DeleteEntityCascade(tmpIdList.First().id);
						
						gamestate.pendingAchievements.revenge.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.comboCounter.DeleteEntityCascade(tmpIdList.First().id);
						
						gamestate.pendingAchievements.hitDetails.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.hitman.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.rookieKillerCounter.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.gravityMaster.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.weaponModder.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.thanksForCoinsCounter.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.bitchSlapper.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.swordAnime.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.airborneKill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.wallHit.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.fancyWestern.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.zombieWiper.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.handGunExpert.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.sprintKill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.standingKill.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.goldenBlades.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.heavyWeaponExpert.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.mexicanRedemption.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.aceFramer.DeleteEntityCascade(tmpIdList.First().id);
						gamestate.pendingAchievements.dinnerAndADance.DeleteEntityCascade(tmpIdList.First().id);
						
						// The entity and its tmpIdList entry are only queued for deletion here;
						// they are removed later by the table's deferred delete.
						gamestate.tables.death.Delete(eb =>
						{
							if(eb.id != d1.id) return; 
							eb.Queue(d1.EntityId);
							tmpIdList.GetTable<EmptyIdComponent>().Queue(d1.id);
						});

					}
					else
						gamestate.tables.death.DeleteComponents(d1.id);
				}); 
			};
#else
			return gamestate =>
			{
				(gamestate.queryKiller, gamestate.queryDeath, gamestate.queryAttack, gamestate.queryWeapon, gamestate.grantProcessors, gamestate.tmpIdList) = (queryKiller, queryDeath, queryAttack, queryWeapon, grantProcessors, tmpIdList);
				gamestate.ProcessDeaths(gamestate);
			};
#endif
			
		}
		
		/// <summary>
		/// Moves pending achievements of type C into the granted table, but only once the query
		/// time is past the component's endTime. The client's granted count grows by the number of
		/// pending entries.
		/// </summary>
		private static Action<GameState> MakeProcessorGrantAchievement<C>(QueryExecutor queryExecutor, Func<AchievementTables, Table<C>> achievementCallback) where C : IComponent, new()
		{
			var query =
				new Query()
				.Join<AchievementTables>()
				.Components<C, AwardedClient>(achievementCallback, ts=>ts.awardedClient, (c, t)=>t > c.endTime)
				.Prepare(queryExecutor);

#if REPEATED_COPY
			return gamestate =>
			{
				// gamestate.Time is passed in as t for the endTime filter on the query.
				query.Exec(gamestate, gamestate.pendingAchievements, gamestate.Time, (c1, aw1) =>
		   		{
					var table = gamestate.grantedAchievements.GetTable<C>();
					var et = gamestate.pendingAchievements.GetTable<C>();
					int count = 0;
					et.Read(c1.id).Count(ref count);	
		        	table.Write(aw1.client).Add(ts => ts+count);
					et.DeleteEntityCascade(c1.id);

					// This creates a default granted entry only when the write above left no index
					// for the client; in that case it also removes the awarded-client link.
					if(!table.HasIndex(aw1.client))
					{
						table.Write(new NumberId(aw1.client)) = new C();
						gamestate.pendingAchievements.awardedClient.DeleteEntityCascade(c1.id);
					}
		   		});
			};
#else
			return ProcessAchievements2(achievementCallback, query);
#endif
		}
		
		/// <summary>
		/// Same as the timed grant, but with no endTime filter, so every pending entry of type C is
		/// granted right away.
		/// </summary>
		public static Action<GameState> MakeProcessorForceGrantAchievement<C>(QueryExecutor queryExecutor, Func<AchievementTables, Table<C>> achievementCallback) where C : IComponent, new()
		{
			var query =
				new Query()
				.Join<AchievementTables>()
				.Components<C, AwardedClient>(achievementCallback, ts=>ts.awardedClient)
				.Prepare(queryExecutor);

#if REPEATED_COPY
			return gamestate =>
			{
				query.Exec(gamestate, gamestate.pendingAchievements, (c1, aw1) =>
		   		{
					var table = gamestate.grantedAchievements.GetTable<C>();
					var et = gamestate.pendingAchievements.GetTable<C>();
					int count = 0;
					et.Read(c1.id).Count(ref count);	
		        	table.Write(aw1.client).Add(ts => ts+count);
					
					et.DeleteEntityCascade(c1.id);
					
					if(!table.HasIndex(aw1.client))
					{
						table.Write(new NumberId(aw1.client)) = new C();
						gamestate.pendingAchievements.awardedClient.DeleteEntityCascade(c1.id);
					}
		   		});
			};
#else
			return ProcessAchievements3(achievementCallback, query);
#endif
		}
		
		[ProcessorMaker(ProcessorName.CheckBeacon)]
		public static Action<GameState> MakeProcessorCheckBeacon(QueryExecutor queryExecutor)
		{
			var queryBeacon = new Query()
				.Join<GameStateTables>().Components<Transformation, Beacon>(ts=>ts.transformation, ts=>ts.beacon)
				.Join<GameStateTables>(ts=>ts.beacon, c=>c.owner)
				.Components<Avatar>(ts=>ts.avatar)
				.Prepare(queryExecutor);
				
			var queryEnemy = new Query()
				.Join<GameStateTables>().Components<Avatar, Transformation>(ts=>ts.avatar, ts=>ts.transformation)
				.Prepare(queryExecutor);
				
#if REPEATED_COPY
			return gamestate =>
			{
				queryBeacon.Exec(gamestate, gamestate.tables, (t1, b1, a1) =>
				{
					queryEnemy.Exec(gamestate, gamestate.tables, (a2, t2) =>
					{
						// Only avatars from another team count as threats; teammates never wake
						// the beacon.
						if(a1.team != a2.team)
						{
							var threat = gamestate.tables.threat.Read(b1.owner);
							// Distance is measured from the beacon transform to each enemy
							// transform and compared against the owner's threat zone radius.
							if((t1.Position - t2.Position).Length() < threat.zone)
							{
								// Each enemy in range sets lastActiveTime and reports the threat
								// again, so this can happen several times per beacon in a single
								// tick.
								b1.lastActiveTime = gamestate.Time;
								gamestate.matchState.BeaconThreat(b1.owner, true);
							}
						}
					});
				});
			};
#else
			return gamestate => ProcessBeaconDetection(gamestate, queryBeacon, queryEnemy);
#endif
		}
		
		/// <summary>
		/// Removes destroyed Normal beacons together with their transform and any health and
		/// mannequin entities owned by the victim. Every removal is deferred, so the query keeps
		/// iterating over stable tables.
		/// </summary>
		private static Action<GameState> MakeProcessorBeaconDeath(QueryExecutor queryExecutor)
		{
			var query = new Query()
				.Join<GameStateTables>().Components<Death>(ts=>ts.death)
				.Join<GameStateTables>(ts=>ts.death, c=>c.victim)
				.Components<Beacon, Transformation>(ts=>ts.beacon, ts=>ts.transformation)
				.Prepare(queryExecutor);
			
			return gamestate =>
			{
				var beaconDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.beacon);
				var transformDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.transformation);
				var mannequinDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.mannequin);
				var healthDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.health);
				
#if REPEATED_COPY
				query.Exec(gamestate, gamestate.tables, gamestate.tables,
					(d1, b1, t1) =>
					{
						// Beacons of any type other than Normal survive their death record here.
						if(b1.type != BeaconType.Normal)
							return;
						
						beaconDeleter(b1.EntityId);
						transformDeleter(t1.EntityId);
						
						foreach(var id in gamestate.tables.health.GetIdsForOwner(d1.victim))
							healthDeleter(id);
						
						foreach(var id in gamestate.tables.mannequin.GetIdsForOwner(d1.victim))
							mannequinDeleter(id);
						
						gamestate.matchState.BeaconKill(b1.owner);
						
					});
#else
				query.Exec(gamestate, gamestate.tables, gamestate.tables, (GameState gs, ulong deathID, ref Death death, ulong beaconID, ref Beacon beacon, ref Transformation transform) =>
					RemoveBeacon(gs, beaconID, beaconDeleter, transformDeleter, mannequinDeleter, healthDeleter));
#endif
			};
		}
		
		[ProcessorMaker(ProcessorName.ForgeMegaCards)]
		public static Action<GameState> MakeProcessorForgeMegaCards(QueryExecutor queryExecutor)
		{
			MegaCardForgeTables megaCardForgeTables = null;
			
			var paramsQuery =
				new Query()
				.Join<CardTables>().Components<CharSheetParamName>(ts => ts.charSheetParamName)
				.Prepare(queryExecutor);
			
			var  cardsQuery =
				new Query()
				.Join<CardTables>().Components<Card>(ts => ts.card)
				.Prepare(queryExecutor);
				
			var megaParamQuery = new Query()
				.Join<MegaCardForgeTables>().Components<MegaCardParameter>(ts=>ts.megaCardParameter)
				.Prepare(queryExecutor);
				
			var pieceCardsQuery = new Query()
				.Join<CardTables>().Components<MegaCardPiece>(ts=>ts.megaCardPiece)
				.Join<IdTables>(ts => ts.megaCardPiece, c => c.megaCard)
				.Components<EmptyIdComponent>(ts=>ts.ids)
				.Prepare(queryExecutor);
			
			var modAddQuery = new Query()
				.Join<CardTables>().Components<ModifierValue>(ts=>ts.modifierValue)
				.Join<IdTables>(ts => ts.modifierValue, c => c.card)
				.Components<EmptyIdComponent>(ts=>ts.ids)
				.JoinTo1<MegaCardForgeTables>(ts => ts.modifierValue, c => c.charSheetParamName)
				.Components<MegaCardParameter>(ts=>ts.megaCardParameter)
				.JoinTo1<CardTables>(ts => ts.modifierValue, c => c.charSheetParamName)
				.Components<CharSheetParamOperator>(ts=>ts.charSheetParamOperator, c => c.oper == CharSheetParamModifierOperator.Add)
				.Prepare(queryExecutor);
			
			var modMultQuery = new Query()
				.Join<CardTables>().Components<ModifierValue>(ts=>ts.modifierValue)
				.Join<IdTables>(ts => ts.modifierValue, c => c.card)
				.Components<EmptyIdComponent>(ts=>ts.ids)
				.JoinTo1<MegaCardForgeTables>(ts => ts.modifierValue, c => c.charSheetParamName)
				.Components<MegaCardParameter>(ts=>ts.megaCardParameter)
				.JoinTo1<CardTables>(ts => ts.modifierValue, c => c.charSheetParamName)
				.Components<CharSheetParamOperator>(ts=>ts.charSheetParamOperator, c => c.oper == CharSheetParamModifierOperator.Mult)
				.Prepare(queryExecutor);
			
			IdTables idTables = new IdTables();
			IdTables pieceCards = new IdTables();
			
#if REPEATED_COPY
			return gamestate =>
			{
				// The forge tables are built lazily on the first tick and kept in the closure.
				// Every later tick reuses this instance.
				if(megaCardForgeTables == null)
				{
					megaCardForgeTables = new MegaCardForgeTables(gamestate.numberScheme);
					paramsQuery.Exec(gamestate, gamestate.cards, (id, p) =>
					{
						megaCardForgeTables.GetTable<MegaCardParameter>()
							.Write(id.Id) = p.Param;
					});
					
					
					cardsQuery.Exec(gamestate, gamestate.cards, (id, c) =>
					{
						var usageMaps = gamestate.megaCards.GetMegaCardUsageMaps();
						if(usageMaps.Slot == c.type && usageMaps.WeaponType == c.wpnClass)
							gamestate.megaCards.GetTable<MegaCardParameter>()
								.Write(id.Id) = MegaCardParameterName.Parameter1;
						
					});
				}
				
				//1. Get parameters from MCPs
				paramsQuery.Exec(gamestate, gamestate.cards, (id, p) => megaCardForgeTables.megaCardParameter.Write(id.Id) = p.Param);
				//2. Get MCPs
				idTables.ClearAll();
				// idTables and pieceCards are cleared before every use so ids from the previous
				// tick never carry over.
				megaParamQuery.Exec(gamestate, megaCardForgeTables, (id, param) => idTables.GetTable<MegaCardParameter>().Queue(id.Id));
				pieceCards.ClearAll();
				pieceCardsQuery.Exec(gamestate, gamestate.cards, idTables,
					(piece, id) => pieceCards.GetTable<EmptyIdComponent>().Queue(piece.megaCard));
				//3. Get multiplier ModifierValues and calculate gnu param + power of param
				modMultQuery.Exec(gamestate, gamestate.cards, idTables, megaCardForgeTables, gamestate.cards, (id, mod, idt, magp, p) =>
				{
					gamestate.megaCards.GetTable<MegaCardParameter>()[(int)magp.Param] *= mod.value;
				});
				//4. Get additions ModifierValues and calculate linear param
				modAddQuery.Exec(gamestate, gamestate.cards, idTables, megaCardForgeTables, gamestate.cards, (id, mod, idt, magp, p) =>
				{
					gamestate.megaCards.GetTable<MegaCardParameter>()[(int)magp.Param] += mod.value;
				});
				//5. Apply formula
				var all = gamestate.megaCards.CreateMegaCard();
				
				// Each piece card id is cast straight to MegaCardType, so the ids must match the
				// enum values. Unknown values fall through to weapon mastery.
				foreach (var entity in pieceCards.idTable)
				{
					var card = entity.id;
					var type = (MegaCardType)card;
					var megaCard = gamestate.megaCards.This();

					switch (type)
					{
						case MegaCardType.FirstStrike:
							megaCard.firstStrike = CalculateMegaCard(type, megaCard.firstStrike, gamestate,
								MegaCardParameterName.FirstStrikeValue, 0.0f, false);
							break;
						case MegaCardType.WeaponMastery:
							megaCard.weaponMastery = CalculateMegaCard(type, megaCard.weaponMastery, gamestate,
								MegaCardParameterName.SwordAttackValue, 0.0f, false);
							break;
						case MegaCardType.GoSection:
							megaCard.goSection = CalculateMegaCard(type, megaCard.goSection, gamestate,
								MegaCardParameterName.GoSectionValue, 0.0f, false);
							break;
						case MegaCardType.HeavyHitter:
							megaCard.heavyHitter = CalculateMegaCard(type, megaCard.heavyHitter, gamestate,
								MegaCardParameterName.BigGunAttackValue, 0.0f, false);
							break;
						case MegaCardType.ItemRescue:
							megaCard.itemRescue = CalculateMegaCard(type, megaCard.itemRescue, gamestate,
								MegaCardParameterName.ItemRescueValue, 0.0f, false);
							break;
						case MegaCardType.Redemption:
							megaCard.redemption = CalculateMegaCard(type, megaCard.redemption, gamestate,
								MegaCardParameterName.RedemptionKillValue, 0.0f, false);
							break;
						case MegaCardType.SupportKing:
							megaCard.supportKing = CalculateMegaCard(type, megaCard.supportKing, gamestate,
								MegaCardParameterName.SupportKingValue, 0.0f, false);
							break;
						case MegaCardType.TeamPlayer:
							megaCard.teamPlayer = CalculateMegaCard(type, megaCard.teamPlayer, gamestate,
								MegaCardParameterName.TeamplayValue, 0.0f, false);
							break;
						case MegaCardType.ZombieWiper:
							megaCard.zombieWiper = CalculateMegaCard(type, megaCard.zombieWiper, gamestate,
								MegaCardParameterName.ZombieKillValue, 0.0f, false);
							break;
						default:
							megaCard.weaponMastery = CalculateMegaCard(type, megaCard.weaponMastery, gamestate,
								MegaCardParameterName.SwordAttackValue, 0.0f, false);
							break;
					}
				}
				
			};
#else
			return gamestate =>
			{
				(gamestate.paramsQuery, gamestate.cardsQuery, gamestate.megaParamQuery, gamestate.pieceCardsQuery, gamestate.modAddQuery, gamestate.modMultQuery, gamestate.idTables, gamestate.pieceCards) = (paramsQuery, cardsQuery, megaParamQuery, pieceCardsQuery, modAddQuery, modMultQuery, idTables, pieceCards);
				gamestate.CreateMegaCardActions();
			};
#endif
		}
		
		/// <summary>
		/// Turns each death into falling drops for the thrown items and gold, then removes drops
		/// older than 20 seconds.
		/// </summary>
		private static Action<GameState> MakeProcessCharacterDrop(QueryExecutor queryExecutor)
		{
			var query = new Query()
				.Join<GameStateTables>().Components<Death>(ts => ts.death)
				.Join<GameStateTables>(ts => ts.death, c=>c.victim)
				.Components<Transformation>(ts => ts.transformation)
				.Prepare(queryExecutor);
			var queryDrop = new Query()
				.Join<GameStateTables>().Components<Drop>(ts => ts.drop)
				.Prepare(queryExecutor);

#if REPEATED_COPY
			return gamestate =>
			{
				query.Exec(gamestate, gamestate.tables, gamestate.tables, (d, t) =>
				{
					var health = 0;
					if(gamestate.tables.health.HasIndex(d.victim))
					{
						var h = gamestate.tables.health.Read(d.victim);
						health = h.value;
					}
					
					var table = gamestate.tables.thrownItems;
					var ii = table.Iterate();
					// Every thrown item owned by the victim spawns a drop at the victim position
					// each time a death is processed. The items themselves are not removed here.
					for(int i = 0; table.Iterator( ref ii, out var item ); i++)
					{
						if(item.owner != d.victim)
							continue;
						var drop = gamestate.tables.drop.InsertAutoId();
						drop.owner = item.owner;
						drop.itemEid = item.itemEid;
						drop.state = Drop.State.Falling;
						drop.createTime = gamestate.Time;
						// Drops fall for up to 5 seconds, with an initial upward speed of 3.2.
						drop.stateTimeout = gamestate.Time + GameTime.FromS(5);
						
						drop.initVel = BEPUutilities.Vector3.Up * 3.2f;
						
						drop.worldPos = t.Position;
						drop.worldRot = t.Rotation;
					}
					
					// gold
					{
						// Math.Max with zero keeps a negative MaxGold sheet value from producing a
						// negative maximum.
						int maxGold = 0;
						if(gamestate.tables.characterSheetParams.HasIndex(d.victim))
						{
							int value = 0;
							var characterSheet = gamestate.tables.characterSheetParams.Read(d.victim);
							if(characterSheet.TryGetValue(CharacterSheetParams.Name.MaxGold, out value))
								maxGold = Math.Max((int)value, maxGold);
						}
						{
							long max;
							long min;
							                    
							// A MaxGold sheet value of zero or less falls back to 300 plus three
							// per remaining health point. Example: health 50 gives max 450 and min
							// 360.
							if(maxGold != 0)
								max = maxGold;
							else 
								max = 300 + health*3;
							// Sets the lower bound to about 80 percent of max: 0xCCCD / 65536 is
							// roughly 0.8. Example: max 1000 gives (1000 * 52429) >> 16 = 800, so
							// the drop is drawn from 800 to 1000. The long cast keeps the product
							// from overflowing int.
							min = ((long)max * 0xCCCD) >> 16; // random from 80 until 100 percent
							maxGold = (int)RandomGen.Range(min, max);
						}

					// Gold goes to the victim's inventory entity when it has one, and to the
					// victim entity otherwise.
					ulong owner = d.victim;
					if (gamestate.tables.characterInventory.HasIndex(d.victim))
					{
						var chracterInvetory = gamestate.tables.characterInventory.Read(d.victim);
						owner = chracterInvetory.inventory;						
					}

					if(maxGold != 0)
					{
						if(d.lastHitDealer != 0){
							if(gamestate.tables.characterSheetParams.HasIndex(d.victim))
							{ 
								var characterSheet = gamestate.tables.characterSheetParams.Read(d.victim);
								// When there is a last hit dealer, the victim's GoldMultiplyer is
								// divided by 10 using integer division. Example: 25 becomes 2.
								characterSheet[CharacterSheetParams.Name.GoldMultiplyer]=(int)(characterSheet.GetValue(CharacterSheetParams.Name.GoldMultiplyer)/( 10 ));
							}
						}
						
						var drop = gamestate.tables.drop.InsertAutoId();
						drop.owner = owner;
						drop.itemEid = 0;
						drop.type = Drop.DropType.Gold;
						drop.value = maxGold;
						
						drop.state = Drop.State.Falling;
						drop.createTime = gamestate.Time;
						drop.stateTimeout = gamestate.Time + GameTime.FromS(5);
						
						drop.initVel = BEPUutilities.Vector3.Up * 3.2f;
						
						// Gold spawns one unit above the victim so it does not overlap item drops
						// spawned at the same position.
						drop.worldPos = t.Position + BEPUutilities.Vector3.Up;
						drop.worldRot = t.Rotation;
					}
					}
				});
				
				var deleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.drop);
				//remove expired drops
				queryDrop.Exec(gamestate, gamestate.tables, (d) =>
				{
					// Expiry counts from createTime regardless of the drop's state, so even
					// uncollected available drops disappear after 20 seconds.
					if(gamestate.Time > d.createTime + GameTime.FromSeconds(20))
						deleter(d.EntityId);
				});
			};
#else
			return gamestate =>
			{
				query.Exec(gamestate, gamestate.tables, gamestate.tables, ad.ly.SpawnDropOnDeath);
				gamestate.DeleteDrops();
			};
#endif
		}

		[ProcessorMaker(ProcessorName.Pickup)]
		public static Action<GameState> MakeProcessAvatarTakeDrop(QueryExecutor queryExecutor)
		{
			var queryAvatarSelfTake =
				new Query()
				.Join<GameStateTables>().Components<Transformation, Drop>(ts => ts.transformation, ts => ts.drop)
				.Join<GameStateTables>(ts => ts.drop, c=>c.owner)
				.Components<Avatar, Transformation, CharacterSheetParams>(ts => ts.avatar, ts => ts.transformation, ts=>ts.characterSheetParams)
				.Prepare(queryExecutor);

			var queryAction = new Query()
				.Join<InputActionTables>().Components<TakeDropAction, InputAction>(ts => ts.takeDropAction, ts => ts.inputAction)
				.Join<GameStateTables>(ts => ts.inputAction, c=>c.character)
				.Components<Health, Transformation, CharacterSheetParams>(ts => ts.health, ts=>ts.transformation, ts=>ts.characterSheetParams)
				.Prepare(queryExecutor);

			var queryDrop = new Query()
				.Join<GameStateTables>().Components<Drop, Transformation>(
					ts => ts.drop,
					ts => ts.transformation
				)
				.Prepare(queryExecutor);

			var queryHealth = new Query()
				.Join<GameStateTables>().Components<Health>(
					ts => ts.health
				)
				.Prepare(queryExecutor);

			var queryWeapon = new Query()
				.Join<GameStateTables>().Components<Weapon, WeaponAmmo, EquippedItem>(
					ts2 => ts2.weapon,
					ts2 => ts2.weaponAmmo,
					(ts2) => ts2.equippedItem)
				.Join<ItemTables>(ts => ts.equippedItem, c=>c.item)
				.Components<Item>(
					ts1 => ts1.item, 
					i => i.slotMask == EquipmentSlot.Weapon)
				.Prepare(queryExecutor);

			var queryEffect = new Query()
				.Join<GameStateTables>().Components<PickupEffect>(ts => ts.pickupEffect)
				.Prepare(queryExecutor);


#if REPEATED_COPY
			return gamestate =>
			{
				var deleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.drop);
				queryAvatarSelfTake.Exec(gamestate, gamestate.tables, (ea, dropTransform, drop, avatar, transform, ch) =>
				{

					var actionQueueAvatar = gamestate.inputActions.GetActionQueue(ea.character);
					// AI auto-take is on unless the AIAutoTakeActive sheet value is exactly 1.
					// GetOrInsert adds that entry if it is missing.
					bool take = ch.GetOrInsert(CharacterSheetParams.Name.AIAutoTakeActive) != 1;

					bool isAI = gamestate.IsAi(ea.character);

					// AI characters only queue a take action for gold drops closer than 2 units.
					// They never take drops directly in this pass.
					if (isAI)
					{
						if (take && drop.type == Drop.DropType.Gold && (transform.Position - dropTransform.Position).Length() < 2)
						{
							actionQueueAvatar.TakeDrop(new TakeDropAction { dropId = drop.Id });
						}
						return;
					}
					// Players can take a drop only once it has reached the Available state.
					if(drop.state != Drop.State.Available)
					{
						return;
					}

					queryAction.Exec(gamestate, gamestate.inputActions, gamestate.tables,  (iAction, action, entityInput, health, transformParent) =>
					{
						// Only the drop owner's own actions take it.
						if(drop.owner != entityInput.character)
							return;
						
						if (!action.Action.drop)
							return;
						
						var parent = gamestate.numberScheme.GetId(ea.character);

						// The take only goes through when the numbering scheme maps the character
						// id to itself.
						if(parent != ea.character)
							return;

						// The drop is only queued for deletion here, so it stays readable for the
						// rest of this callback.
						deleter(drop.EntityId);
						switch(drop.type)
						{
						case Drop.DropType.Gold:
							var holder = gamestate.tables.holder.Write(ea.character);
							holder.gold += drop.value;
							break;
							

							

							default:
							{
								if(drop.slotType == EquipmentSlot.Weapon)
								{
									var weaponTable = gamestate.tables.weapon;

									// The base item row is looked up by drop.itemId, while the
									// staged item data is keyed by drop.itemEid.
									var weaponData = gamestate.items.baseItems.Read((int)drop.itemId);

									var newWeapon = weaponTable.InsertAutoId();
									newWeapon.Clone(weaponData.weapon);
									newWeapon.wielder = ea.character;
									newWeapon.equipmentProxy = parent;
									newWeapon.ammoLoaded = (int)weaponData.defaultAmmo;

									var newWeaponAmmo = gamestate.tables.weaponAmmo.InsertAutoId();
									// For a weapon drop, drop.value holds the ammo count; for gold
									// it holds the amount.
									newWeaponAmmo.SetAmmo(weaponData.weapon.wpnAmmoType, (int)drop.value);

									gamestate.tables.holder.Write(parent);

									var tables = gamestate.tables;
									queryWeapon.Exec(gamestate, gamestate.tables, gamestate.items, (weap, ammo, ei, item) =>
									{
										// Only the equipped weapon whose slot matches the dropped
										// weapon's slot mask has its staged item data updated.
										if(ei.slot != weaponData.slotMask)
											return;

										Item.ItemData itemData;
										if(gamestate.items.stagedItems.HasIndex(drop.itemEid))
											itemData = gamestate.items.stagedItems.Write(drop.itemEid);
										else
										{
											var newData = new Item.ItemData();
											newData.item = weaponData.id;
											newData.SetWeapon(tables, weap, ammo);

											itemData = gamestate.items.stagedItems.Write(drop.itemEid) = newData;
										}
										itemData.SetWeapon(tables, weap, ammo);

									});

								}
								else
								{
									var aItem = gamestate.tables.equippedItem.InsertAutoId();
									aItem.avatar = ea.character;
									aItem.item = drop.itemEid;
									aItem.slot = drop.slotType;
								}
							}
							break;

						}

					});
				});
			};
#else
			return gamestate =>
			{
				(gamestate.queryAvatarSelfTake, gamestate.queryAction, gamestate.queryDrop, gamestate.queryHealth, gamestate.queryWeaponAmmo) = (queryAvatarSelfTake, queryAction, queryDrop, queryHealth, queryWeapon);
				gamestate.PickupDrops();
			};
#endif
		}
		
		[ProcessorMaker(ProcessorName.ShowWeapon)]
		public static Action<GameState> MakeProcessorShowWeapon(QueryExecutor queryExecutor)
		{
			// Matches show-weapon changes that have not been given an end time yet. The handler
			// for this query is empty in this tick.
			var queryStart =
				new Query()
				.Join<GameStateTables>().Components<ChangingWeapon, EquippedItem>(ts => ts.changingWeapon, c=>c.state == ChangingWeapon.State.Show && c.endTime == 0, ts => ts.equippedItem)
				.Join<GameStateTables>(ts => ts.equippedItem, c => c.avatar)
				.Components<CharacterSheetParams>(ts => ts.characterSheetParams)
				.Prepare(queryExecutor);
			
			// A show change finishes once the current time is at or past its non-zero endTime,
			// which then removes the component.
			var queryFinish =
				new Query()
				.Join<GameStateTables>().Components<ChangingWeapon>(ts => ts.changingWeapon, (c,t)=>c.state == ChangingWeapon.State.Show && c.endTime > 0 && !(c.endTime > t))
				.Prepare(queryExecutor);
			
#if REPEATED_COPY
			return gamestate =>
			{
				queryStart.Exec(gamestate, gamestate.tables, gamestate.tables, (w, i, ch) =>
				{
				});
				
				queryFinish.Exec(gamestate, gamestate.tables, gamestate.Time, (w) =>
				{
					gamestate.tables.changingWeapon.DeleteComponents(w.Id);
				});
			};
#else
			return gamestate =>
			{
				queryStart.Exec(gamestate, gamestate.tables, gamestate.tables, ad.ly.StartShowingWeapon);
				queryFinish.Exec(gamestate, gamestate.tables, gamestate.Time, ad.ly.DeactivateWeaponChange);
			};
#endif
		}
	}
}
