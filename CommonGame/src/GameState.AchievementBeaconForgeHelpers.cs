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

        static Action<GameState> ProcessAchievements2<C>(Func<AchievementTables, ES.Table<C>> achievementCallback, ES.Query.Entity1JoinTo0By0<AchievementTables>.E1Components2ct<C, AwardedClient>.Prepared query) where C : ES.IComponent, new()
        {
            // Moves each pending achievement of type C into the granted tables and keeps its
            // awarded client. Deletions are deferred so the rows can be removed safely while the
            // query is still iterating them.
            return (gamestate) =>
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
            };
        }

        /// <summary>
        /// Same as the variant above, but for queries that run without a time argument.
        /// </summary>
        static Action<GameState> ProcessAchievements3<C>(Func<AchievementTables, ES.Table<C>> achievementCallback, ES.Query.Entity1JoinTo0By0<AchievementTables>.E1Components2cc<C, AwardedClient>.Prepared query) where C : ES.IComponent, new()
        {
            return (gamestate) =>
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
            };
        }

        // Compute achievements

#if REPEATED_COPY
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
        }

        void ProcessClearExpiredAchievementData()
        {
            // Headshot pairing times out 3.5 seconds after the first headshot.
            ProcessExpiredAchievements(tables.lastHeadShotTime, tables.lastHeadShotTime, (LastHeadShotTime c) => c.time + 3.5f.ToTicks() <= now);
            ProcessExpiredAchievements(tables.killedEnemy, tables.killedEnemy, (KilledEnemy c) => c.endTime <= now);
            ProcessExpiredAchievements(tables.attack, tables.attack, (Attack c) => c.time <= now);
        }
#endif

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
#if REPEATED_COPY
                megaParamQuery.Exec(this, megaCardForgeTables, (GameState gs2, ulong paramID, ref MegaCardParameter param) =>
                {
                    param.value = 0;
                });
#else
                megaParamQuery.Exec(this, megaCardForgeTables, ad.ly.ResetAdditiveParameter);
#endif

#if REPEATED_COPY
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
#else
                modAddQuery.Exec(this, gs.cards, pieceCards, megaCardForgeTables, gs.cards, ad.ly.AddModifierValue);
#endif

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
#if REPEATED_COPY
                megaParamQuery.Exec(this, megaCardForgeTables, (GameState gs2, ulong paramID, ref MegaCardParameter param) =>
                {
                    param.value = 1;
                });
#else
                megaParamQuery.Exec(this, megaCardForgeTables, ad.ly.ResetMultiplicativeParameter);
#endif

#if REPEATED_COPY
                modMultQuery.Exec(this, gs.cards, pieceCards, megaCardForgeTables, gs.cards, (GameState gs2, ulong modifierValueID, ref ModifierValue modifierValue, ulong idOfId, ref ES.EmptyIdComponent empty, ulong megaCardForgeParamID, ref MegaCardParameter megaCardForgeParam, ulong paramID, ref CharSheetParamOperator paramOperator) =>
                {
                    var newParam = megaCardForgeTables.megaCardParameter.GetCopy(modifierValue.charSheetParamName);
                    var increaseAmount = modifierValue.value;

                    switch (paramOperator.value)
                    {
                        case CharSheetParamOperator.ParamOperator.Add:
                            increaseAmount = 1f;
                            break;

                        // Subtract is applied only as a negated addend in the first pass, so it
                        // is a neutral factor here.
                        case CharSheetParamOperator.ParamOperator.Subtract:
                            increaseAmount = 1f;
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
#else
                modMultQuery.Exec(this, gs.cards, pieceCards, megaCardForgeTables, gs.cards, ad.ly.MultiplyModifierValue);
#endif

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
