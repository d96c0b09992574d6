using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using ES;
using BEPUutilities;
using Common.Debug;
using BEPUphysics;
using BEPUphysics.MathExtensions;
using Common.Game.Physics;
using GameServer.NPC;

#if GHOSTLIB
using GhostLib;
#else
#endif

namespace Common.Game
{
    public partial class GameState
    {
#if REPEATED_COPY
        public delegate void CardModificatorDelegate(ref float value);
        public delegate float CardFieldProcessorDelegate(float value, float param);
#endif

        int megaCardsVersion = -1;
        Dictionary<ulong, CardModificatorDelegate> cardModificatorActions = new Dictionary<ulong, CardModificatorDelegate>();
        Dictionary<ulong, List<CardFieldProcessorDelegate>> cardModificatorActions2 = new Dictionary<ulong, List<CardFieldProcessorDelegate>>();
        Dictionary<ulong, List<float>> cardModificatorParams2 = new Dictionary<ulong, List<float>>();

        public Monitor Monitor { get; private set; }
        public ILogger Log { get; private set; }

        public float ShockDeferItervalSec = 0.25f;

        public GameState(Monitor monitor, ES.TableComparer comparer, PhyDescTables phyDescTables, UserTables profiles, ItemTables items, CardTables cards, MatchStateTables matchState, InputActionTables inputActions, NavAgentTables navTables, AchievementTables pendingAchievements, AchievementTables grantedAchievements)
        {
            this.comparer = comparer;
            Monitor = monitor;
            Log = monitor.Log;
            this.phyDescTables = phyDescTables;
            this.profiles = profiles;
            this.items = items;
            this.cards = cards;
            megaCards = new CardTables();
            this.matchState = matchState;
            this.inputActions = inputActions;
            this.navTables = navTables;
            this.pendingAchievements = pendingAchievements;
            this.grantedAchievements = grantedAchievements;
            tables = new GameStateTables();
            tables.gameTime.Add(1, new GameTime { time = 1 });
            tables.rngState.Add(1);
        }

        public GameState(GameState gs2)
        {
            tables = new GameStateTables();
            Copy(gs2);
        }

        public void Copy(GameState gs2)
        {
            Monitor = gs2.Monitor;
            Log = Monitor.Log;
            comparer = gs2.comparer;
            tables.Copy(gs2.tables);
            phyDescTables = gs2.phyDescTables;
            profiles = gs2.profiles;
            items = gs2.items;
            cards = gs2.cards;
            megaCards = gs2.megaCards;
            matchState = gs2.matchState;
            inputActions = gs2.inputActions;
            navTables = gs2.navTables;
            cardModificatorActions = gs2.cardModificatorActions;
            cardModificatorActions2 = gs2.cardModificatorActions2;
            cardModificatorParams2 = gs2.cardModificatorParams2;
            pendingAchievements = gs2.pendingAchievements;
            grantedAchievements= gs2.grantedAchievements;
        }

        public void MakeProcessorProduceCardsActions(ES.QueryExecutor queryExecutor)
        {
            var cardQuery = new Query()
                .Join<CardTables>().Components<Card>(ts => ts.card)
                .Prepare(queryExecutor);

            var modAddQuery = new Query()
                .Join<CardTables>().Components<ModifierValue>(ts => ts.modifierValue)
                .Join<IdTables>(ts => ts.modifierValue, c => c.card).Components<EmptyIdComponent>(ts => ts.ids)
                .JoinTo1<CardTables>(ts => ts.modifierValue, c => c.charSheetParamName)
                .Components<CharSheetParamName, CharSheetParamOperator>(ts => ts.charSheetParamName, ts => ts.charSheetParamOperator, c => c.oper == CharSheetParamModifierOperator.Add)
                .Prepare(queryExecutor);

            var modMultQuery = new Query()
                .Join<CardTables>().Components<ModifierValue>(ts => ts.modifierValue)
                .Join<IdTables>(ts => ts.modifierValue, c => c.card).Components<EmptyIdComponent>(ts => ts.ids)
                .JoinTo1<CardTables>(ts => ts.modifierValue, c => c.charSheetParamName)
                .Components<CharSheetParamName, CharSheetParamOperator>(ts => ts.charSheetParamName, ts => ts.charSheetParamOperator, c => c.oper == CharSheetParamModifierOperator.Mult)
                .Prepare(queryExecutor);

            IdTables workingCard = new IdTables();

#if REPEATED_COPY
            if (!usePregeneratedCardActions)
            {
                generateCardsActions = (ts) =>
                {
                    lock (ts)
                    {
                        foreach (var record in cardQuery.Exec<CardTables>(ts))
                        {
                            if (matchState.mapName.GetOne((ulong)1).value != "stage1")
                                continue;

                            workingCard.Clear();
                            workingCard.Add(record.First);
                            workingCard.GenerateAction(ts, modifiers =>
                            {
                                foreach (var mod in modifiers)
                                {
                                    float val = mod.R1.value;

                                    switch (EnumExt.ToEnum<CharacterSheetParamType>(mod.R2.name))
                                    {
                                        case CharacterSheetParamType.HealthPoints:
                                            val = Math.Min(val, 100);
                                            break;
                                        case CharacterSheetParamType.ArmorPieces:
                                            val = Math.Min(val, 50);
                                            break;
                                        case CharacterSheetParamType.InitialHealthPoints:
                                            break;
                                        case CharacterSheetParamType.HealthRegenPerSecond:
                                            val = Math.Max(val, 0);
                                            break;
                                        case CharacterSheetParamType.ArmorRegenPerSecond:
                                            val = Math.Max(val, 0);
                                            break;
                                    }

                                    mod.R1.value = val;
                                }
                            });
                        }
                    }
                };
            }
            else
            {
                generateCardsActions = (ts) =>
                {
                };
            }
#else
            var charSheetParamCard = new CharSheetParamCard { cardQuery = cardQuery, workingCard = workingCard, modAddQuery = modAddQuery, modMultQuery = modMultQuery, gameState = this };
            generateCardsActions = usePregeneratedCardActions ? charSheetParamCard.RegenerateCardActionDelegate : charSheetParamCard.RegenerateCardActionEmit;
#endif
        }

        [ProcessorMaker(ProcessorName.ApplyCards)]
        public static Action<GameState> MakeProcessorApplyCards(ES.QueryExecutor queryExecutor)
        {
            var query = new Query()
                .Join<GameStateTables>().Components<CardToUse>(ts => ts.cardsToUse)
                .Join<GameStateTables>(ts => ts.cardsToUse, c => c.characterSheet).Components<CharacterSheetParams>(ts => ts.characterSheetParams)
                .Prepare(queryExecutor);

#if REPEATED_COPY
            return gamestate =>
            {
                #region если не usePregeneratedCardActions

                if (!usePregeneratedCardActions)
                {
                    query.Exec(gamestate, gamestate.tables, gamestate.tables,
                        (GameState gs, IdTables t, EmptyIdComponent eid, CardToUse ctu, EmptyIdComponent ignore1, CharacterSheetParams csp) =>
                        {
                            var modifiers = new List<ModifierValue>();
                            gs.cards.modifierValue.FindAll(cardId: ctu.card, t: modifiers);
                            foreach (var m in modifiers)
                            {
                                var charSheetParamNamesQuery = gs.cards.charSheetParamName.Find(m.charSheetParamName);
                                var charSheetParamOpQuery = gs.cards.charSheetParamOperator.Find(m.charSheetParamName);

                                var charSheetParamType = EnumExt.ToEnum<CharacterSheetParamType>(charSheetParamNamesQuery.Name);
                                var charSheetParamOp = (CharSheetParamModifierOperator)charSheetParamOpQuery.Operator;

                                var charSheetParamValue = new Optional<CharacterSheetParams.CharacterSheetParam>();
                                csp.Value.TryGetValue(charSheetParamType, out charSheetParamValue);

                                if (charSheetParamOp == CharSheetParamModifierOperator.Add)
                                {
                                    gs.Log.l(LogTag.Process, $"{ProcessorName.ApplyCards.ReadableName()}, {gs.Time}, AddCardModifier, {charSheetParamType},  {charSheetParamValue.value.Value},  {(charSheetParamValue.value.Value + m.value)}");
                                    charSheetParamValue.value.Value += m.value;
                                }
                                else if (charSheetParamOp == CharSheetParamModifierOperator.Mult)
                                {
                                    gs.Log.l(LogTag.Process, $"{ProcessorName.ApplyCards.ReadableName()}, {gs.Time}, MultCardModifier, {charSheetParamType},  {charSheetParamValue.value.Value},  {(charSheetParamValue.value.Value * m.value)}");
                                    charSheetParamValue.value.Value *= m.value;
                                }
                                else throw new NotSupportedException();

                                csp.Value[charSheetParamType] = charSheetParamValue;
                            }
                        });
                    return;
                }

                #endregion

                query.Exec(gamestate, gamestate.tables, gamestate.tables,
                    (GameState gs, IdTables t, EmptyIdComponent eid, CardToUse ctu, EmptyIdComponent ignore1, CharacterSheetParams csp) =>
                    {
                    });
            };
#else
            return gamestate =>
            {
                if (!usePregeneratedCardActions)
                    query.Exec(gamestate, gamestate.tables, gamestate.tables, ad.ly.ApplyCardModifier);
                else
                    query.Exec(gamestate, gamestate.tables, gamestate.tables, ad.ly.ApplyCardFieldModifiers);
            };
#endif
        }

        /// <summary>
        /// Синхронизация базовых статов для всех карточек из базового начертания
        /// </summary>
        [ProcessorMaker(ProcessorName.CopyFromBaseCharacterSheetValues)]
        public static Action<GameState> MakeProcessorCopyFromBaseCharacterSheetValues(ES.QueryExecutor queryExecutor)
        {
            var query = new Query()
                .Join<GameStateTables>().Components<CharacterSheetParams, CharacterSheet>(gs => gs.characterSheetParams, gs => gs.characterSheet)
                .Join<CardTables>(gs => gs.characterSheet, c => c.baseCharacterSheet).Components<CharacterSheetParams>(ct => ct.baseCharacterSheetParams)
                .Prepare(queryExecutor);

#if REPEATED_COPY
            return gamestate =>
            {
                query.Exec(gamestate, gamestate.tables, gamestate.cards,
                    (GameState gs, IdTables t, EmptyIdComponent y, CharacterSheetParams cbsp, EmptyIdComponent ignore1, CharacterSheetParams baseCsp) =>
                    {
                        foreach (var csp in baseCsp.Value)
                        {
                            cbsp.Value[csp.Key] = csp.Value;
                        }
                    });
            };
#else
            return gamestate => query.Exec(gamestate, gamestate.tables, gamestate.cards, ad.ly.ResetCharacterSheet);
#endif
        }

        [ProcessorMaker(ProcessorName.UpdateCharacterSheet)]
        public static Action<GameState> MakeProcessorUpdateCharacterSheet(ES.QueryExecutor queryExecutor)
        {
            var copyFromBase = MakeProcessorCopyFromBaseCharacterSheetValues(queryExecutor);
            var applyCards = MakeProcessorApplyCards(queryExecutor);
            return gamestate => { copyFromBase(gamestate); applyCards(gamestate); };
        }

        [ProcessorMaker(ProcessorName.UpdateCharacterMoveParameter)]
        public static Action<GameState> MakeProcessorUpdateCharacterMoveParameter(ES.QueryExecutor queryExecutor)
        {
            var query = new Query().Join<GameStateTables>().Components(ts => ts.characterController, ts => ts.characterSheetParams, ts => ts.characterState).Prepare(queryExecutor);
            return gamestate => query.Exec(gamestate, gamestate.tables, ProcessMoveParameters);
        }

        [ProcessorMaker(ProcessorName.Corpse)]
        public static Action<GameState> MakeProcessorCorpse(ES.QueryExecutor queryExecutor)
        {
            var query = new Query()
                .Join<GameStateTables>().Components<Corpse>(ts => ts.corpse, (c, t) => t >= c.destroyTime)
                .Prepare(queryExecutor);

            return gamestate =>
            {
                var deleterCorpse = gamestate.tables.GetDeferredDeleter(gamestate.tables.corpse);

#if REPEATED_COPY
                query.Exec(gamestate, gamestate.tables, gamestate.Time, (gs, t, e, cr, tm) =>
                {
                    deleterCorpse.DeferDelete(e);
                });
#else
                query.Exec(gamestate, gamestate.tables, gamestate.Time, new CorpseRemover { deleterCorpse = deleterCorpse }.Process);
#endif
            };
        }

        static Action<GameState> MakeProcessAvatarDeath(ES.QueryExecutor queryExecutor)
        {
            var query = new Query()
                .Join<GameStateTables>().Components<Death>(ts => ts.death)
                .Join<GameStateTables>(ts => ts.death, c => c.victim).Components<Avatar, Transformation>(ts => ts.avatar, ts => ts.transformation)
                .Prepare(queryExecutor);

            var queryPrimaryWeapon = new Query()
                .Join<UserTables>().Components<Equipped>(ts => ts.equipped, c => c.slot == EquipmentSlot.PrimaryWeapon)
                .Join<UserTables>(ts => ts.equipped, c => c.possession).Components<Possession>(ts => ts.possession)
                .Join<IdTables>(ts => ts.possession, c => c.account).Components<EmptyIdComponent>(ts => ts.ids)
                .Prepare(queryExecutor);

            var spawnZoneQuery = new Query()
               .Join<GameStateTables>().Components<SpawnZone>(ts => ts.spawnZone)
               .Prepare(queryExecutor);

            var idTables = new IdTables();

#if REPEATED_COPY
            return gamestate =>
            {
                query.Exec(gamestate, gamestate.tables, gamestate.tables, (gs, t, eid1, d, eid2, av, tn) =>
                {
                    idTables.Clear();
                    idTables.Add(av.client);

                    var client = gamestate.tables.client.GetOne(av.client);

                    if (client.clientType == ClientType.PlayerController)
                    {
                        gs.Log.l(LogTag.Game, $"{ProcessorName.Death.ReadableName()}, {gamestate.Time}, victimClientId, {client.id}, victimAvatarId, {eid1}");
                        OnPlayerDeath(gamestate.tables.deathLog, client.id, d.killer, eid1, gamestate.Time);

                        PlayerReward(gamestate.matchState.playerKillPointReward, d.killer, gamestate.tables);
                    }

                    if (client.isMale < 1)
                    {
                        gamestate.matchState.femalesDied.Value++;
                    }

                    gamestate.tables.deleter.DeferDelete(gamestate.avatarMonitor.GetAvatarHeadEntityId(eid1));

                    for (int i = 0; i < 8; i++)
                        gamestate.tables.deleter.DeferDelete(gamestate.avatarMonitor.GetAvatarBodyPartEntityId(eid1, i));

                    var deleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.avatar);
                    deleter.DeferDelete(eid1);
                });
            };
#else
            return new Respawn { query = query, queryPrimaryWeapon = queryPrimaryWeapon, spawnZoneQuery = spawnZoneQuery, idTables = idTables }.ProcessDeaths;
#endif
        }

        [ProcessorMaker(ProcessorName.Death)]
        public static Action<GameState> MakeProcessorDeath(ES.QueryExecutor queryExecutor)
        {
            Action<GameState> ProcessAvatarDeath = MakeProcessAvatarDeath(queryExecutor);
            Action<GameState> ProcessZombieDeath = ZombieDeath.MakeProcessDeath(queryExecutor);
            Action<GameState> ProcessMineDeath = MakeProcessorMineDeath(queryExecutor);
            Action<GameState> ProcessBeaconDeath = MakeProcessorBeaconDeath(queryExecutor);
            Action<GameState> ProcessDeathLog = MakeProcessDeathLog(queryExecutor);
            Action<GameState> ProcessDrop = MakeProcessCharacterDrop(queryExecutor);
            return gamestate =>
            {
                ProcessDrop(gamestate);
                ProcessAvatarDeath(gamestate);
                ProcessZombieDeath(gamestate);
                ProcessMineDeath(gamestate);
                ProcessBeaconDeath(gamestate);
                ProcessDeathLog(gamestate);
                gamestate.tables.death.Clear();
            };
        }

        static Action<GameState> MakeProcessDeathLog(ES.QueryExecutor queryExecutor)
        {
            var deathLogInitQuery = new Query()
                .Join<GameStateTables>().Components<Death>(ts => ts.death)
                .Prepare(queryExecutor);

            var killerResolve = new Query()
                .Join<GameStateTables>().Components<DeathLog>(gs => gs.deathLog, (c, t) => c.createdTime == t)
                .Join<GameStateTables>(gs => gs.deathLog, c => c.killerClientId).Components<Client>(gs => gs.client)
                .Join<UserTables>(gs => gs.client, c => c.user).Components<Account>(ut => ut.account)
                .Prepare(queryExecutor);

            var victimResolve = new Query()
                .Join<GameStateTables>().Components<DeathLog>(gs => gs.deathLog, (c, t) => c.createdTime == t)
                .Join<GameStateTables>(gs => gs.deathLog, c => c.victimAvatarId).Components<Avatar>(gs => gs.avatar)
                .Join<GameStateTables>(gs => gs.avatar, c => c.client).Components<Client>(gs => gs.client)
                .Join<UserTables>(gs => gs.client, c => c.user).Components<Account>(ut => ut.account)
                .Prepare(queryExecutor);

            return s =>
            {
#if REPEATED_COPY
                deathLogInitQuery.Exec<GameState>(s, s.tables, (gs, t, e, death) =>
                {
                    if (death.type == DeathType.DeathArea)
                    {
                        gs.tables.deathLog.Add(e, new DeathLog()
                        {
                            createdTime = gs.Time,
                            victimAvatarId = death.victim,
                            victimClientId = 0,
                            killerClientId = death.killer,
                            killerType = (DeathLog.KillerType)death.type,
                            gun = death.gun,
                            bullet = death.bullet,
                            avatarHistory = death.avatarHistory
                        });
                    }
                });

                killerResolve.Exec(s, s.tables, s.tables, s.profiles, s.Time, (gs, t, e, dl, avatar, client, account) =>
                {
                    dl.killerNickname = account.nickname;
                });

                victimResolve.Exec(s, s.tables, s.tables, s.tables, s.profiles, s.Time, (gs, t, e, dl, va, avatar, client, account) =>
                {
                    dl.victimNickname = account.nickname;
                });
#else
                deathLogInitQuery.Exec(s, s.tables, ProcessDeathCreated);
                killerResolve.Exec(s, s.tables, s.tables, s.profiles, s.Time, ProcessDeathLogKillerClientInstanceGrant);
                victimResolve.Exec(s, s.tables, s.tables, s.tables, s.profiles, s.Time, ProcessDeathLogVictimAvatarInstanceGrant);
#endif

                int thresholdTime = s.Time - 5.ToTicks();
                s.tables.deathLog.RemoveAll(c => c.createdTime < thresholdTime);
            };
        }

        [ProcessorMaker(ProcessorName.DestroyAvatar)]
        public static Action<GameState> MakeProcessorDestroyAvatar(ES.QueryExecutor queryExecutor)
        {
            var queryAvatar = new Query()
                .Join<GameStateTables>().Components<DestroyAvatar>(gs => gs.destroyAvatar)
                .Prepare(queryExecutor);

            var queryWeapon = new Query()
                .Join<GameStateTables>().Components<Weapon>(gs => gs.weapon)
                .Join<GameStateTables>(gs => gs.weapon, c => c.owner).Components<DestroyAvatar>(gs => gs.destroyAvatar)
                .Prepare(queryExecutor);

            var queryEquipped = new Query()
                .Join<GameStateTables>().Components<EquippedItem>(gs => gs.equippedItem)
                .Join<GameStateTables>(gs => gs.equippedItem, c => c.avatar).Components<DestroyAvatar>(gs => gs.destroyAvatar)
                .Prepare(queryExecutor);

            var queryWeaponHit = new Query()
                .Join<GameStateTables>().Components<WeaponHitEffect>(gs => gs.weaponHitEffect)
                .Join<GameStateTables>(gs => gs.weaponHitEffect, e => e.shooter).Components<DestroyAvatar>(gs => gs.destroyAvatar)
                .Prepare(queryExecutor);

            var queryWeaponShot = new Query()
                .Join<GameStateTables>().Components<WeaponShotEffect>(gs => gs.weaponShotEffect)
                .Join<GameStateTables>(gs => gs.weaponShotEffect, e => e.shooter).Components<DestroyAvatar>(gs => gs.destroyAvatar)
                .Prepare(queryExecutor);

            var queryMine = new Query()
                .Join<GameStateTables>().Components<MineBag, EquippedItem>(gs => gs.mineBag, gs => gs.equippedItem)
                .Join<GameStateTables>(gs => gs.equippedItem, c => c.avatar).Components<DestroyAvatar>(gs => gs.destroyAvatar)
                .Prepare(queryExecutor);

            var queryBeacon = new Query()
                .Join<GameStateTables>().Components<BeaconBag, EquippedItem>(gs => gs.beaconBag, gs => gs.equippedItem)
                .Join<GameStateTables>(gs => gs.equippedItem, c => c.avatar).Components<DestroyAvatar>(gs => gs.destroyAvatar)
                .Prepare(queryExecutor);

            var queryGrenade = new Query()
                .Join<GameStateTables>().Components<GrenadeBag, EquippedItem>(gs => gs.grenadeBag, gs => gs.equippedItem)
                .Join<GameStateTables>(gs => gs.equippedItem, c => c.avatar).Components<DestroyAvatar>(gs => gs.destroyAvatar)
                .Prepare(queryExecutor);

#if REPEATED_COPY
            return gamestate =>
            {
                var mineDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.mineBag);
                queryMine.Exec(gamestate, gamestate.tables, gamestate.tables, (gs, t, e, mb, ei, da) =>
                {
                    mineDeleter.DeferDelete(e);
                });

                var beaconDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.beaconBag);
                queryBeacon.Exec(gamestate, gamestate.tables, gamestate.tables, (gs, t, e, bb, ei, da) =>
                {
                    beaconDeleter.DeferDelete(e);
                });

                var grenadeDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.grenadeBag);
                queryGrenade.Exec(gamestate, gamestate.tables, gamestate.tables, (gs, t, e, gb, ei, da) =>
                {
                    grenadeDeleter.DeferDelete(e);
                });

                var weaponHitDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.weaponHitEffect);
                queryWeaponHit.Exec(gamestate, gamestate.tables, gamestate.tables, (gs, t, e, hit, da) =>
                {
                    weaponHitDeleter.DeferDelete(e);
                });

                var weaponShotDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.weaponShotEffect);
                queryWeaponShot.Exec(gamestate, gamestate.tables, gamestate.tables, (gs, t, e, shot, da) =>
                {
                    weaponShotDeleter.DeferDelete(e);
                });

                queryAvatar.Exec(gamestate, gamestate.tables, (gs, t, e, da) =>
                {
                    gs.tables.avatar.FindById(e).deleted = true;
                });

                var delWeapon = gamestate.tables.GetDeferredDeleter(gamestate.tables.weapon);
                queryWeapon.Exec(gamestate, gamestate.tables, gamestate.tables, (gs, t, e, w, da) =>
                {
                    delWeapon.DeferDelete(w.primary);
                    delWeapon.DeferDelete(w.secondary);
                    delWeapon.DeferDelete(w.melee);
                    delWeapon.DeferDelete(w.grenade);
                });

                var equippedDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.equippedItem);
                var equippedPossessionDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.equippedPossession);
                queryEquipped.Exec(gamestate, gamestate.tables, gamestate.tables, (gs, t, e, x, da) =>
                {
                    gs.Log.l(LogTag.Game, $"{ProcessorName.DestroyAvatar.ReadableName()}, {gs.Time}, PlayerDestroyAvatarQueued, {e}");
                    equippedDeleter.DeferDelete(e);
                    equippedPossessionDeleter.DeferDelete((EntityId)x.equip);
                });

                gamestate.tables.destroyAvatar.Clear();
            };
#else
            return gamestate =>
            {
                var remover = new AvatarRemover
                {
                    mineDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.mineBag),
                    beaconDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.beaconBag),
                    grenadeDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.grenadeBag),
                    weaponHitDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.weaponHitEffect),
                    weaponShotDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.weaponShotEffect),
                    delWeapon = gamestate.tables.GetDeferredDeleter(gamestate.tables.weapon),
                    equippedDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.equippedItem),
                    equippedPossessionDeleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.equippedPossession),
                };
                queryMine.Exec(gamestate, gamestate.tables, gamestate.tables, remover.DeleteMineBag);
                queryBeacon.Exec(gamestate, gamestate.tables, gamestate.tables, remover.DeleteBeaconBag);
                queryGrenade.Exec(gamestate, gamestate.tables, gamestate.tables, remover.DeleteGrenadeBag);
                queryWeaponHit.Exec(gamestate, gamestate.tables, gamestate.tables, remover.DeleteWeaponHit);
                queryWeaponShot.Exec(gamestate, gamestate.tables, gamestate.tables, remover.DeleteWeaponShot);
                queryAvatar.Exec(gamestate, gamestate.tables, ProcessDestroyAvatar);
                queryWeapon.Exec(gamestate, gamestate.tables, gamestate.tables, remover.DeleteWeapon);
                queryEquipped.Exec(gamestate, gamestate.tables, gamestate.tables, remover.DeleteEquipped);

                gamestate.tables.destroyAvatar.Clear();
            };
#endif
        }
    }
}
