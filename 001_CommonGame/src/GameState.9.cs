using System;
using System.Linq;
using Common.Debug;
using BEPUutilities;
using BEPUphysics;

namespace Common.Game
{
    public partial class GameState 
    {
        MegaCardForgeTables megaCardForgeTables = null;
        ES.Query.Entity1JoinTo0By0<CardTables>.E1Components1c<CharSheetParamName>.Prepared paramsQuery = null;
        ES.Query.Entity1JoinTo0By0<CardTables>.E1Components1c<Card>.Prepared cardsQuery = null;
        ES.IdTables idTables = null;
        ES.Query.Entity1JoinTo0By0<CardTables>.E1Components1c<MegaCardPiece>.Entity2JoinTo1By1<ES.IdTables>.E2Components1c<ES.EmptyIdComponent>.Prepared pieceCardsQuery = null;
        ES.IdTables pieceCards = null;
        ES.Query.Entity1JoinTo0By0<MegaCardForgeTables>.E1Components1c<MegaCardParameter>.Prepared megaParamQuery = null;
        ES.Query.Entity1JoinTo0By0<CardTables>.E1Components1c<ModifierValue>.Entity2JoinTo1By1<ES.IdTables>.E2Components1c<ES.EmptyIdComponent>.Entity3JoinTo1By1<MegaCardForgeTables>.E3Components1c<MegaCardParameter>.Entity4JoinTo1By1<CardTables>.E4Components1f<CharSheetParamOperator>.Prepared modAddQuery = null;
        ES.Query.Entity1JoinTo0By0<CardTables>.E1Components1c<ModifierValue>.Entity2JoinTo1By1<ES.IdTables>.E2Components1c<ES.EmptyIdComponent>.Entity3JoinTo1By1<MegaCardForgeTables>.E3Components1c<MegaCardParameter>.Entity4JoinTo1By1<CardTables>.E4Components1f<CharSheetParamOperator>.Prepared modMultQuery = null;

        void ProcessAchievements2<C>(Func<AchievementTables, ES.Table<C>> achievementCallback, ES.Query.Entity1JoinTo0By0<AchievementTables>.E1Components2ct<C, AwardedClient>.Prepared query) where C : ES.IComponent, new()
        {
            // Moves each pending achievement of type C into the granted tables and keeps its
            // awarded client. Deletions are deferred so the rows can be removed safely while the
            // query is still iterating them.
            ProcessAchievements2((gamestate) =>
            {
                var deleter = gamestate.pendingAchievements.GetDeferredDeleter(gamestate.pendingAchievements.awardedClient);
                var achievementDeleter = gamestate.pendingAchievements.GetDeferredDeleter(achievementCallback(gamestate.pendingAchievements));

                query.Exec(gamestate, gamestate.pendingAchievements, gamestate.Time,
                    (GameState gs, ulong id, ref C achievement, ref AwardedClient awardedClient) =>
                    {
                        // This new instance is unused; the pending component itself is what gets
                        // copied.
                        var newAchievement = new C();

                        gs.grantedAchievements.awardedClient.Add(id, ref awardedClient);
                        achievementCallback(gs.grantedAchievements).Add(id, ref achievement);

                        deleter.Delete(id);
                        achievementDeleter.Delete(id);
                    });
            });
        }

        /// <summary>
        /// Same as the variant above, but for queries that run without a time argument.
        /// </summary>
        void ProcessAchievements3<C>(Func<AchievementTables, ES.Table<C>> achievementCallback, ES.Query.Entity1JoinTo0By0<AchievementTables>.E1Components2cc<C, AwardedClient>.Prepared query) where C : ES.IComponent, new()
        {
            ProcessAchievements2((gamestate) =>
            {
                var deleter = gamestate.pendingAchievements.GetDeferredDeleter(gamestate.pendingAchievements.awardedClient);
                var achievementDeleter = gamestate.pendingAchievements.GetDeferredDeleter(achievementCallback(gamestate.pendingAchievements));

                query.Exec(gamestate, gamestate.pendingAchievements,
                    (GameState gs, ulong id, ref C achievement, ref AwardedClient awardedClient) =>
                    {
                        var newAchievement = new C();

                        gs.grantedAchievements.awardedClient.Add(id, ref awardedClient);
                        achievementCallback(gs.grantedAchievements).Add(id, ref achievement);

                        deleter.Delete(id);
                        achievementDeleter.Delete(id);
                    });
            });
        }

        // Compute achievements

        void ProcessKillAchievements()
        {
            // These environmental damage types count as custom deaths. They are grouped in
            // alongside the death so the query can tell them apart.
            var queryCustomDeath = tables.deathType.MakeQuery().Where((ES.Table<Shotgun>.Component1EntityWith2 c) =>
                c.e0.dmgType == Damage.DamageType.OverloadPillar || c.e0.dmgType == Damage.DamageType.Beacon ||
                c.e0.dmgType == Damage.DamageType.Mid ||
                c.e0.dmgType == Damage.DamageType.StormSource || c.e0.dmgType == Damage.DamageType.Storm);

            var query = tables.death.MakeWriteQuery().GroupJoin0E1Entity0E2s(tables.deathType, queryCustomDeath);
            

            query.Exec(this, 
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
                            var isRegularDamage = death.dmgType == Damage.DamageType.Bullet;

                            // Crouch kill
                            if (charState.body == CharacterState.Body.Crouch && isRegularDamage)
                            {
                                killerLiveScore.crouchKills++;
                            }

                            // Aim kill
                            if (charState.aim == CharacterState.Aim.Focus && isRegularDamage)
                            {
                                killerLiveScore.aimKills++;
                            }

                            // Jump kill
                            if (charState.ground == CharacterState.Ground.Airborne && isRegularDamage)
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
                                if (death.dmgType == Damage.DamageType.Bullet ||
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
                            var killedEnemyMask = tables.killedEnemy.FoldLeft(0, (t, c, clientID) =>
                                c.killerClient == clientID ? t | c.enemyMask : t, killerClientID);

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

                            if (tables.qte.TryGetCopy(death.victim, ref qte) && qte.stage != Qte.Stage.Idle)
                            {
                                killerLiveScore.qteKills++;
                            }
                        }
                    }

                    // The victim's incoming attack records are spent once the death has been
                    // handled.
                    tables.attack.RemoveAll((Attack c) => c.victim == victimID);
                });
        }

        void ProcessClearExpiredAchievementData()
        {
            // Headshot pairing times out 3.5 seconds after the first headshot.
            ProcessExpiredAchievements(tables.lastHeadShotTime, tables.lastHeadShotTime, (LastHeadShotTime c) => c.time + 3.5f.ToTicks() <= now);
            ProcessExpiredAchievements(tables.killedEnemy, tables.killedEnemy, (KilledEnemy c) => c.endTime <= now);
            ProcessExpiredAchievements(tables.attack, tables.attack, (Attack c) => c.time <= now);
        }

        // Beacons

        static void ProcessBeaconDetection(GameState gamestate,
            ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2cc<Transformation, Beacon>.Entity2JoinTo1By2<GameStateTables>.E2Components1c<Avatar>.Prepared queryBeacon,
            ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2cc<Avatar, Transformation>.Prepared queryEnemy)
        {
            // Deletions are deferred so detections can be removed while the detected table is
            // being searched.
            var deleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.detected);

            queryBeacon.Exec(gamestate, gamestate.tables, gamestate.tables,
                (GameState gs, ulong beaconID, ref Transformation beaconTransform, ref Beacon beacon, ulong avatarID, ref Avatar avatar) =>
                {
                    var team = avatar.team;
                    var position = beaconTransform.position;
                    var detectionRangeSq = beacon.detectionRangeSq;

                    queryEnemy.Exec(gamestate, gs.tables, (GameState gs2, ulong enemyID, ref Avatar enemyAvatar, ref Transformation transform) =>
                    {
                        // Only opposing-team avatars are tracked. Each beacon and enemy pair has
                        // at most one Detected row, added on entering range and removed on leaving
                        // it.
                        if (enemyAvatar.team != team)
                        {
                            var detectedID = gs2.tables.detected.First((Detected c) => c.beacon == beaconID && c.naked == enemyID);
                            // detectionRangeSq is compared with the squared distance, so it must
                            // already be stored squared.
                            var isInRange = (position - transform.position).LengthSquared() <= detectionRangeSq;

                            if (isInRange && detectedID == 0)
                            {
                                detectedID = gs2.tables.gameEntity.Next();

                                gs2.tables.detected.Add(detectedID, new Detected
                                {
                                    beacon = beaconID,
                                    pry = avatarID,
                                    naked = enemyID
                                });
                            }
                            else if (!isInRange && detectedID > 0)
                            {
                                deleter.Delete(detectedID);
                            }
                        }
                    });
                });
        }

        static void RemoveBeacon(GameState gs, ulong beaconID, ES.DeferredDeleter beaconDeleter, ES.DeferredDeleter transformDeleter, ES.DeferredDeleter mannequinDeleter, ES.DeferredDeleter healthDeleter)
        {
            beaconDeleter.Delete(beaconID);
            transformDeleter.Delete(beaconID);
            mannequinDeleter.Delete(beaconID);
            healthDeleter.Delete(beaconID);

            // Detections tied to this beacon are removed straight away rather than deferred.
            gs.tables.detected.RemoveAll((Detected c) => c.beacon == beaconID);
        }

        // Mega cards

        void CreateMegaCardActions()
        {
            // Forging reruns only when the mega card table's version changes; otherwise the
            // modifier values built on the last run stay in place.
            if (megaCardsVersion == megaCards.Version)
            {
                return;
            }

            megaCardsVersion = megaCards.Version;

            Log.Trace(LogTag.Card, "Forging mega cards");

            // Initialization of forge tables for faster queries.
            if (megaCardForgeTables == null)
            {
                megaCardForgeTables = new MegaCardForgeTables();
                paramsQuery.Exec(this, cards, (GameState gs, ulong paramID, ref CharSheetParamName param) =>
                {
                    megaCardForgeTables.megaCardParameter.Add(paramID);
                });
            }

            // Every forged modifier is rebuilt from scratch on each run, so the table is cleared
            // and ids restart at 1. Ids are shared across all mega cards, so id has to be declared
            // outside the per-card loop.
            megaCards.modifierValue.Clear();
            ulong id = 1;
            cardsQuery.Exec(this, megaCards, (GameState gs, ulong megaCardID, ref Card megaCard) =>
            {
                // idTables and pieceCards work as one-card scratch filters. They are emptied at
                // the end of each card so that pieces from one mega card never leak into the next.
                idTables.ids.Add(megaCardID);

                pieceCardsQuery.Exec(this, gs.megaCards, idTables, (GameState gs2, ulong pieceCardID, ref MegaCardPiece piece, ulong megaID, ref ES.EmptyIdComponent empty) =>
                {
                    pieceCards.ids.Add(piece.pieceCard);
                });

                // Modifier addition
                megaParamQuery.Exec(this, megaCardForgeTables, (GameState gs2, ulong paramID, ref MegaCardParameter param) =>
                {
                    param.value = 0;
                });

                modAddQuery.Exec(this, gs.cards, pieceCards, megaCardForgeTables, gs.cards, (GameState gs2, ulong modifierValueID, ref ModifierValue modifierValue, ulong idOfId, ref ES.EmptyIdComponent empty, ulong megaCardForgeParamID, ref MegaCardParameter megaCardForgeParam, ulong paramID, ref CharSheetParamOperator paramOperator) =>
                {
                    // The current sum is read by param name and written back the same way. A later
                    // row in this query therefore sees what earlier rows have already accumulated
                    // for the same param.
                    var newParam = megaCardForgeTables.megaCardParameter.GetCopy(modifierValue.charSheetParamName);
                    var increaseAmount = modifierValue.value;

                    switch (paramOperator.value)
                    {
                        case CharSheetParamOperator.ParamOperator.Add:
                            break;

                        case CharSheetParamOperator.ParamOperator.Subtract:
                            increaseAmount *= -1;
                            break;

                        case CharSheetParamOperator.ParamOperator.Multiply:
                            increaseAmount = 0;
                            break;

                        case CharSheetParamOperator.ParamOperator.Divide:
                            increaseAmount = 0;
                            break;

                        // Max raises the sum to the modifier value if it is higher, otherwise it
                        // adds nothing. For example, with a sum of 3 and a value of 5 it adds 2,
                        // and with a sum of 7 it adds 0. Min mirrors this downward.
                        case CharSheetParamOperator.ParamOperator.Max:
                            increaseAmount = Math.Max(modifierValue.value - megaCardForgeParam.value, 0);
                            break;

                        case CharSheetParamOperator.ParamOperator.Min:
                            increaseAmount = Math.Min(modifierValue.value - megaCardForgeParam.value, 0);
                            break;
                    }

                    newParam.value += increaseAmount;
                    megaCardForgeTables.megaCardParameter.Assign(modifierValue.charSheetParamName, newParam);
                });

                // Materialize the value params and apply to templates.
                megaParamQuery.Exec(this, megaCardForgeTables, (GameState gs2, ulong paramID, ref MegaCardParameter param) =>
                {
                    // Only params whose additive sum is not zero become modifiers. A zero sum
                    // means no additive effect.
                    if (param.value != 0)
                    {
                        megaCards.modifierValue.Add(id++, new ModifierValue
                        {
                            card = megaCardID,
                            value = param.value,
                            charSheetParamName = paramID
                        });
                    }
                });

                // Modifier multiplication
                megaParamQuery.Exec(this, megaCardForgeTables, (GameState gs2, ulong paramID, ref MegaCardParameter param) =>
                {
                    param.value = 1;
                });

                modMultQuery.Exec(this, gs.cards, pieceCards, megaCardForgeTables, gs.cards, (GameState gs2, ulong modifierValueID, ref ModifierValue modifierValue, ulong idOfId, ref ES.EmptyIdComponent empty, ulong megaCardForgeParamID, ref MegaCardParameter megaCardForgeParam, ulong paramID, ref CharSheetParamOperator paramOperator) =>
                {
                    var newParam = megaCardForgeTables.megaCardParameter.GetCopy(modifierValue.charSheetParamName);
                    var increaseAmount = modifierValue.value;

                    switch (paramOperator.value)
                    {
                        case CharSheetParamOperator.ParamOperator.Add:
                            increaseAmount = 0;
                            break;

                        // Subtract keeps its raw value here, so it is applied as a factor as well
                        // as a negated addend in the first pass.
                        case CharSheetParamOperator.ParamOperator.Subtract:
                            break;

                        case CharSheetParamOperator.ParamOperator.Divide:
                            // Divide becomes multiplying by the reciprocal. For example, a divisor
                            // of 4 gives a factor of 0.25. A value of 0 yields an infinite factor.
                            increaseAmount = 1f / increaseAmount;
                            break;

                        case CharSheetParamOperator.ParamOperator.Multiply:
                            break;

                        case CharSheetParamOperator.ParamOperator.Max:
                        case CharSheetParamOperator.ParamOperator.Min:
                            increaseAmount = 1f;
                            break;
                    }

                    newParam.value *= increaseAmount;
                    megaCardForgeTables.megaCardParameter.Assign(modifierValue.charSheetParamName, newParam);
                });

                // Materialize the value params and apply to templates.
                megaParamQuery.Exec(this, megaCardForgeTables, (GameState gs2, ulong paramID, ref MegaCardParameter param) =>
                {
                    // Only factors other than 1 are emitted. The same param can therefore get both
                    // an additive modifier and a multiplicative one on the same mega card.
                    if (param.value != 1)
                    {
                        megaCards.modifierValue.Add(id++, new ModifierValue
                        {
                            card = megaCardID,
                            value = param.value,
                            charSheetParamName = paramID
                        });
                    }
                });

                idTables.ids.Clear();
                pieceCards.ids.Clear();
            });

            // Card actions are regenerated after forging so they reflect the new modifier values.
            ProduceCardsActions();
        }
    }
}
