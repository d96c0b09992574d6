using System;
using System.Collections.Generic;
using ES;
#if REPEATED_COPY
using UnityEngine;
#endif

namespace Common.Game
{
    public partial class GameState
    {
        [ProcessorMakerAttribute(ProcessorName.CreateAvatars)]
        public static Action<GameState> MakeProcessorCreateAvatars(QueryExecutor queryExecutor)
        {
            var query = new Query()
                    .Join<GameStateTables>()
                    .Components<CreateAvatar>(ts => ts.createAvatar)
                    .Prepare(queryExecutor);


            var equipQuery = new Query()
                    .Join<UserTables>()
                    .Components<Equipped>(ts => ts.equipped)
                    .Join<GameStateTables>(ts => ts.equipped, c => c.loadout)
                    .Components<EquipAvatarLoadout>(ts => ts.equipAvatarLoadout)
                    .Join<GameStateTables>(ts => ts.equipAvatarLoadout, c => c.avatar)
                        .Components<Avatar, CurrentWeapon>(ts => ts.avatar, ts => ts.currentWeapon)
                        .JoinTo1<UserTables>(ts => ts.equipped, c => c.possession)
                            .Components<Possession>(ts => ts.possession)
                            .Join<ItemTables>(ts => ts.possession, c => c.item)
                                .Components<Item>(ts => ts.item)
                    .Prepare(queryExecutor);

            var weaponModsQuery = new Query()
                    .Join<UserTables>()
                    .Components<FittedWeaponModifier>(ts => ts.fittedWeaponModifier)
                    .Join<UserTables>(ts => ts.fittedWeaponModifier, c => c.modifierPossession)
                        .Components<Possession>(ts => ts.possession)
                        .Join<ItemTables>(ts => ts.possession, c => c.item)
                            .Components<Item, WeaponModifier>(ts => ts.item, ts => ts.weaponModifier)
                    .Prepare(queryExecutor);


#if REPEATED_COPY
            return gamestate =>
            {
                query.Exec(gamestate, gamestate.tables, ((ctx, equipids, compequip, items, compitem, wmodids, compwmod, wmoditems, compwmoditems) =>
                {
                    // A create request whose row-1 inSimulation mask shares no bits with the
                    // current time is dropped without equipping anything. It is still removed, so
                    // it is never retried on a later tick.
                    if ((ctx.tables.inSimulation.Get(1) & gamestate.Time) == 0)
                    {
                        ctx.tables.createAvatar.id.Remove(ctx.id);
                        return;
                    }
                    equipids.Reset();
                    while (equipids.MoveNext())
                    {
                        // Only equipped rows whose loadout equals their own id are set up here;
                        // every other equipped row is skipped.
                        if (compequip.loadout[equipids.Current] != compequip.id[equipids.Current])
                        {
                            continue;
                        }

                        // The item count is recorded before the scan so the cursor can be rewound
                        // by exactly the number of items consumed. That way the next equipped row
                        // sees the same item set.
                        int itemsCount = items.Count;
                        items.Reset();
                        while (items.MoveNext())
                        {
                            var item = compitem.item[items.Current];
                            if (item.itemType == ItemType.Weapon)
                            {
                                // Each Weapon item found for the loadout gets its own weapon state
                                // and mod state rows, which are all attached to this create entry.
                                var avatar = compequip.equipAvatarLoadout.avatar[equipids.Current];
                                var currentWeapon = compequip.avatar.currentWeapon[avatar];

                                ctx.tables.characterSheetParams.weapon[ctx.id] =
                                    compitem.weaponParams.weapon[items.Current];

                                ctx.tables.characterSheetParams.weaponKind[ctx.id] =
                                    compitem.weaponKind[items.Current];

                                var weaponComp = ctx.tables.currentWeapon;
                                weaponComp.charId[ctx.id] = avatar;
                                // Fresh rows are added on every weapon item. A loadout with two
                                // weapon items therefore allocates twice, and the last pair stays
                                // in currentWeapon.
                                weaponComp.weaponId[ctx.id] = ctx.tables.weaponState.Add();
                                weaponComp.weaponModId[ctx.id] = ctx.tables.weaponModState.Add();
                                var weapon = ctx.tables.weaponState;
                                var weaponKind = ctx.tables.characterSheetParams.weaponKind[ctx.id];
                                // Both counters start full: the magazine holds magazineSize and
                                // the grenade count holds grenadeCapacity for the weapon kind.
                                weapon.currentAmmo[weaponComp.weaponId[ctx.id]] = 
                                    ctx.tables.weaponKindParams.magazineSize[weaponKind];
                                weapon.grenadesLeft[weaponComp.weaponId[ctx.id]] =
                                    ctx.tables.weaponKindParams.grenadeCapacity[weaponKind];
                                // A kind with zero burst length starts in Reloading. Its endTime
                                // is the plain reloadTime value and is not offset by the current
                                // time.
                                if (ctx.tables.weaponKindParams.burstLength[ctx.tables.characterSheetParams.weaponKind[ctx.id]] == 0)
                                {
                                    ctx.tables.weaponState.state[weaponComp.weaponId[ctx.id]] = WeaponState.Action.Reloading;
                                    ctx.tables.weaponState.endTime[weaponComp.weaponId[ctx.id]] = ctx.tables.weaponKindParams.reloadTime[ctx.tables.characterSheetParams.weaponKind[ctx.id]];
                                }

                                var weaponModState = ctx.tables.weaponModState;
                                var mods = ctx.tables.characterSheetParams.weaponMods[ctx.id];
                                // The whole mod list from the character sheet is copied first.
                                // Only the matching modifiers are appended to weaponModList below.
                                weaponModState.modList[weaponComp.weaponModId[ctx.id]] = mods;

                                for (int i = 0; i < mods.count; i++)
                                {
                                    // A zero id marks an empty slot in the mod list.
                                    if (mods.m[i] == 0)
                                    {
                                        continue;
                                    }

                                    wmodids.Reset();
                                    wmoditems.Reset();
                                    // The two cursors advance in lockstep, so a modifier id is
                                    // paired with the item at the same position. The loop stops at
                                    // whichever cursor runs out first.
                                    while (wmodids.MoveNext() && wmoditems.MoveNext())
                                    {
                                        var modPossession = compwmod.modifierPossession[wmodids.Current];
                                        // A fitted modifier counts only if both its possession id
                                        // and its stored version match the slot. A possession
                                        // whose version has changed since fitting is ignored.
                                        if (modPossession == mods.m[i]
                                            && compwmod.possession.version.GetCopy(modPossession) ==
                                            mods.mVersion[i])
                                        {
                                            var weaponMod = compwmoditems.weaponModifier;
                                            weaponModState.weaponModList[weaponComp.weaponModId[ctx.id]] =
                                                weaponModState.weaponModList[weaponComp.weaponModId[ctx.id]].Add(weaponMod[wmoditems.Current]);
                                        }
                                    }
                                    // The item cursor is rewound so the next mod slot scans the
                                    // modifier items from the start again.
                                    wmoditems.Revert(wmodids.Count);
                                }
                                // Both mod cursors are left reset for the next weapon item.
                                wmodids.Reset();
                                wmoditems.Reset();
                            }
                        }
                        // The difference between the count before the scan and the count after it
                        // is the number of items consumed, and the cursor is reverted by that
                        // amount.
                        itemsCount -= items.Count;
                        items.Revert(itemsCount);
                    }
                    equipids.Reset();
                    // The request is removed once it has been handled, so it is processed only
                    // once.
                    ctx.tables.createAvatar.id.Remove(ctx.id);
                }));
            };
#else
            return gamestate =>
            {
                (gamestate.query, gamestate.equipQuery, gamestate.weaponModsQuery) = (query, equipQuery, weaponModsQuery);
                gamestate.CreateAvatarFromSpawnMessages();
            };
#endif
        }

        [ProcessorMakerAttribute(ProcessorName.PostCreateAvatars)]
        public static Action<GameState> MakeProcessorPostCreateAvatars(QueryExecutor queryExecutor)
        {
            var querySpawn = new Query()
                    .Join<GameStateTables>()
                    .Components<CreateAvatar>(ts => ts.createAvatar)
                    .Join<GameStateTables>(ts => ts.createAvatar, c => c.avatarID)
                    .Components<CharacterSheetParams>(ts => ts.characterSheetParams)
                    .Prepare(queryExecutor);
            var queryWeapon = new Query()
                    .Join<GameStateTables>()
                    .Components<WeaponAmmo, CharacterSheetParams>(ts=>ts.weaponAmmo, ts=>ts.characterSheetParams)
                    .Prepare(queryExecutor);
            var queryMine = new Query()
                    .Join<GameStateTables>()
                    .Components<MineBag, EquippedItem>(ts => ts.mineBag, ts => ts.equippedItem)
                    .Prepare(queryExecutor);
            var queryBeacon = new Query()
                    .Join<GameStateTables>()
                    .Components<BeaconBag, EquippedItem>(ts => ts.beaconBag, ts => ts.equippedItem)
                    .Prepare(queryExecutor);

           var queryGrenade = new Query()
                    .Join<GameStateTables>()
                    .Components<GrenadeBag, EquippedItem, EquippedPossesion>(ts => ts.grenadeBag, ts=>ts.equippedItem, ts=>ts.equippedPossession)
                    .Join<UserTables>(ts=>ts.equippedPossession, c=>c.possession)
                    .Components<Possession>(ts=>ts.possession)
                    .Prepare(queryExecutor);

#if REPEATED_COPY
            return gamestate =>
            {
                querySpawn.Exec(gamestate, gamestate.tables, (ctx, ccids, cccharacterSheetParams)=>
                {
                    queryWeapon.Exec(ctx, (ts, ctids, ctcharacterSheetParams)=>
                    {
                        ccids.Reset();
                        while (ccids.MoveNext())
                        {
                            // Spawn entries without a weapon are left untouched.
                            if (cccharacterSheetParams.weapon[ccids.Current] != null)
                            {
                                var ccid = cccharacterSheetParams.weapon[ccids.Current].weaponNumber;
                                while (ctids.MoveNext())
                                {
                                    // Only the first ammo row with the same weaponNumber is used,
                                    // because of the break below.
                                    if (ctcharacterSheetParams.weapon[ctids.Current].weaponNumber == ccid)
                                    {
                                        // Spawning uses up one magazine, clamped at zero: 5
                                        // becomes 4, and 0 stays 0 instead of wrapping around as
                                        // an unsigned value.
                                        var ctmagazineCapacityCur =
                                            ((ts.weaponAmmo.magazineCapacityCur[ctids.Current] > 0U) ? (ts.weaponAmmo.magazineCapacityCur[ctids.Current] - 1U)
                                            : 0U);
                                        ts.weaponAmmo.magazineCapacityCur.Set(ctids.Current, ctmagazineCapacityCur);
                                        var ctgrenadeCapacityCur = ts.weaponAmmo.grenadeCapacityCur[ctids.Current];
                                        // The masked bits of the old value are kept and the new
                                        // fields are packed on top of them. The row index is
                                        // shifted left by 5, the grenade count by 7 and the
                                        // magazine count by 21. For example, a magazine of 4 adds
                                        // 4 << 21 = 8388608.
                                        ctx.tables.characterSheetParams.weapon[ctx.id] = (ctx.tables.characterSheetParams.weapon[ctx.id] & Token.Get(0x00000000, 0, 0x001f0000, 0x00000000))
                                            .Add(ctids.Current << 5)
                                            .Add(ctmagazineCapacityCur << 21)
                                            .Add(ctgrenadeCapacityCur << 7)
                                            .Add(cccharacterSheetParams.weapon[ccids.Current].i3);
                                        break;
                                    }
                                }
                                // The ammo cursor is rewound so the next spawn entry searches all
                                // ammo rows again.
                                ctids.Revert(ts.weaponAmmo.id.Count);
                            }
                        }
                    });
                    // Spawn requests are removed after their weapon has been packed, so the
                    // packing happens only once.
                    ctx.tables.createAvatar.id.Remove(ctx.id);
                });
                queryMine.Exec(gamestate, (ctx, ids, characterSheetParams)=>
                {
                    while (ids.MoveNext())
                    {
                        // Bags past their endTime are left as they are.
                        if (ctx.time < ctx.tables.mineBag.endTime[ids.Current])
                        {
                            // The slot index is time >> 3, so it changes every 8 ticks; at time 40
                            // it is slot 5. The slot is cleared first and then set to 1 only while
                            // the bag has not been activated.
                            characterSheetParams.grenadeItemSetup[ids.Current] = characterSheetParams.grenadeItemSetup[ids.Current].Set(ctx.time >> 3, 0);
                            if (ctx.tables.mineBag.activated[ids.Current] == 0)
                            {
                                characterSheetParams.grenadeItemSetup[ids.Current] = characterSheetParams.grenadeItemSetup[ids.Current].Set(ctx.time >> 3, 1);
                            }

                        }
                    }
                });
                queryBeacon.Exec(gamestate, (ctx, ids, characterSheetParams)=>
                {
                    while (ids.MoveNext())
                    {
                        if (ctx.time < ctx.tables.beaconBag.endTime[ids.Current])
                        {
                            // The same slot rule as for mines applies: index time >> 3, cleared
                            // first, then set to 1 while the beacon is not activated.
                            characterSheetParams.grenadeItemSetup[ids.Current] = characterSheetParams.grenadeItemSetup[ids.Current].Set(ctx.time >> 3, 0);
                            if (ctx.tables.beaconBag.activated[ids.Current] == 0)
                            {
                                characterSheetParams.grenadeItemSetup[ids.Current] = characterSheetParams.grenadeItemSetup[ids.Current].Set(ctx.time >> 3, 1);
                            }
                        }
                    }
                });

                queryGrenade.Exec<GameStateTables>(gamestate, (ctx, ids, characterSheetParams, ts)=>
                {
                    while (ids.MoveNext())
                    {
                        // The possession is looked up by grenadeItemSetup >> 3. The setup is
                        // rewritten only when that possession's version no longer equals the
                        // stored payload setup.
                        if (ts.possession.version.GetCopy(characterSheetParams.grenadeItemSetup[ids.Current] >> 3) != characterSheetParams.grenadePaysloadSetup[ids.Current])
                        {
                            // A version of -1 gives 0 and any other version gives 1. Slot 8 is
                            // then cleared.
                            characterSheetParams.grenadeItemSetup[ids.Current] = characterSheetParams.grenadeItemSetup[ids.Current].Set((ts.possession.version.GetCopy(characterSheetParams.grenadeItemSetup[ids.Current] >> 3) == -1) ? 0U : 1U);
                            characterSheetParams.grenadeItemSetup[ids.Current] = characterSheetParams.grenadeItemSetup[ids.Current].Set(1 << 3, 0);
                        }
                    }
                });
            };
#else
            return new GameStateQueries { querySpawn = querySpawn, queryWeapon = queryWeapon, queryMine = queryMine, queryBeacon = queryBeacon, queryGrenade = queryGrenade }.CreateSpawnQuery;
#endif
        }

        [ProcessorMakerAttribute(ProcessorName.CharacterStateCards)]
        public static Action<GameState> MakeProcessorCharacterStateCards(QueryExecutor queryExecutor)
        {

            var queryBody = new Query()
                .Join<GameStateTables>()
                .Components<CharacterState, CharacterStateCards>(ts => ts.characterState, ts => ts.characterStateCards)
                .Join<GameStateTables>(ts=>ts.characterStateCards, c=>c.bodyCardInUse)
                    .Components<CardToUse>(ts=>ts.cardsToUse)
                    .Prepare(queryExecutor);

            // for move
            var queryMove = new Query()
                .Join<GameStateTables>()
                .Components<CharacterState, CharacterStateCards>(ts => ts.characterState, ts => ts.characterStateCards)
                .Join<GameStateTables>(ts=>ts.characterStateCards, c=>c.moveCardInUse)
                .Components<CardToUse>(ts=>ts.cardsToUse)
                .Prepare(queryExecutor);

            // for aim
            var queryAim = new Query()
                .Join<GameStateTables>()
                .Components<CharacterState, CharacterStateCards>(ts => ts.characterState, ts => ts.characterStateCards)
                .Join<GameStateTables>(ts=>ts.characterStateCards, c=>c.aimCardInUse)
                .Components<CardToUse>(ts=>ts.cardsToUse)
                .Prepare(queryExecutor);
             
#if REPEATED_COPY
            return gamestate =>
            {
                // Each card in use copies its tiredness and id onto the character's card state. If
                // several cards are in use, the last one wins.
                queryBody.Exec(gamestate, gamestate.tables, gamestate.tables, (ctx, sidx, csbodyStateCards, cci, cctiredness, ccused) =>
                {
                    while (ccused.MoveNext())
                    {
                        csbodyStateCards.tiredness[sidx] = cctiredness.tiredness[ccused.Current];
                        csbodyStateCards.used[sidx] = ccused.Current;
                        // The cooldown is set only when the card's body state, the character's
                        // body state and the card's expected response all agree on StandingClimb.
                        if (ctx.tables.cardsToUse.bodyState.GetCopy(ccused.Current) == BodyState.StandingClimb
                            && ctx.tables.characterState.bodyState.GetCopy(ctx.tables.characterStateCards.id.Index(sidx)) == (uint)BodyState.StandingClimb
                            && ctx.tables.characterState.bodyState.GetCopy(ctx.tables.characterStateCards.id.Index(sidx)) == cci.response[ccused.Current])
                        {
                            // The quota cooldown is set to 30, not added to, so repeated matches
                            // do not stack.
                            ctx.tables.characterStateCards.quotaCooldown[sidx] = 30;
                        }
                    }
                    // The card cursor is rewound so the next character sees all of its cards.
                    ccused.Revert(cci.count);
                });
                queryMove.Exec(gamestate, gamestate.tables, gamestate.tables, (ctx, sidx, csmoveStateCards, cci, cctiredness, ccused) =>
                {
                    while (ccused.MoveNext())
                    {
                        csmoveStateCards.tiredness[sidx] = cctiredness.tiredness[ccused.Current];
                        csmoveStateCards.used[sidx] = ccused.Current;
                        // For move cards, only a Roll card whose response matches the character's
                        // current move state sets the cooldown.
                        if (ctx.tables.cardsToUse.moveState.GetCopy(ccused.Current) == MoveState.Roll
                            && ctx.tables.characterState.moveState.GetCopy(ctx.tables.characterStateCards.id.Index(sidx)) == cci.response[ccused.Current])
                        {
                            ctx.tables.characterStateCards.quotaCooldown[sidx] = 30;
                        }
                    }
                    ccused.Revert(cci.count);
                });
                queryAim.Exec(gamestate, gamestate.tables, gamestate.tables, (ctx, sidx, csaimStateCards, cci, cctiredness, ccused) =>
                {
                    while (ccused.MoveNext())
                    {
                        csaimStateCards.tiredness[sidx] = cctiredness.tiredness[ccused.Current];
                        csaimStateCards.used[sidx] = ccused.Current;
                        // For aim cards, only a NoAim card whose response matches the character's
                        // current aim state sets the cooldown.
                        if (ctx.tables.cardsToUse.aimState.GetCopy(ccused.Current) == AimState.NoAim
                            && ctx.tables.characterState.aimState.GetCopy(ctx.tables.characterStateCards.id.Index(sidx)) == cci.response[ccused.Current])
                        {
                            ctx.tables.characterStateCards.quotaCooldown[sidx] = 30;
                        }
                    }
                    ccused.Revert(cci.count);
                });
            };
#else
            return gamestate =>
            {
                queryBody.Exec(gamestate, gamestate.tables, gamestate.tables, ad.ly.SelectBodyStateCard);
                queryMove.Exec(gamestate, gamestate.tables, gamestate.tables, ad.ly.SelectMoveStateCard);
                queryAim.Exec(gamestate, gamestate.tables, gamestate.tables, ad.ly.SelectAimStateCard);
            };
#endif
        }

        [ProcessorMakerAttribute(ProcessorName.WeaponCards)]
        public static Action<GameState> MakeProcessorWeaponCards(QueryExecutor queryExecutor)
        {
            var queryWeaponCard = new Query()
                .Join<GameStateTables>()
                .Components<CurrentWeapon, CurrentWeaponCard>(ts => ts.currentWeapon, ts=>ts.currentWeaponCard)
                .Join<GameStateTables>(ts => ts.currentWeaponCard, c=>c.weaponCardInUse)
                    .Components<CardToUse>(ts => ts.cardsToUse)
                .JoinTo1<GameStateTables>(ts=>ts.currentWeaponCard, c=>c.weaponStateCardInUse)
                    .Components<CardToUse>(ts => ts.cardsToUse)
                .Prepare(queryExecutor);

#if REPEATED_COPY
            return gamestate =>
            {
                queryWeaponCard.Exec(gamestate, gamestate.tables, gamestate.tables, gamestate.tables, (ctx, cwidx, cwcurrentWeaponCard, cswsWeaponState, cwscurrentWeaponCard, csiused) =>
                {
                    while (csiused.MoveNext())
                    {
                        // The last weapon card in use decides the ammo counts and the used id.
                        cwcurrentWeaponCard.magazineCapacityCur[cwidx] = cwscurrentWeaponCard.magazineCapacityCur[csiused.Current];
                        cwcurrentWeaponCard.grenadeCapacityCur[cwidx] = cwscurrentWeaponCard.grenadeCapacityCur[csiused.Current];
                        cwcurrentWeaponCard.used[cwidx] = csiused.Current;
                        // Hit effectiveness is the weapon kind's base value multiplied by the
                        // card's factor; 1.5 times 0.8, for example, gives 1.2.
                        ctx.tables.currentWeapon.hitEffectiveness.Set(cwidx, ctx.tables.weaponKindParams.hitEffectiveness.GetCopy(ctx.tables.characterSheetParams.weaponKind.GetCopy(ctx.id)) * ctx.tables.cardsToUse.hitEffectiveness.GetCopy(csiused.Current));
                    }
                    // The cursor is reverted by the weapon state count, so the next weapon sees
                    // every card again.
                    csiused.Revert(ctx.tables.weaponState.count);
                });
            };
#else
            return gamestate => queryWeaponCard.Exec(gamestate, gamestate.tables, gamestate.tables, gamestate.tables, ad.ly.SelectWeaponCards);
#endif
        }

        public void ProduceCardsActions()
        {
            Log.Trace(Common.Debug.LogTag.Card, "Producing card actions from tables version=" + cards.Version, 0);
            // All action lists are cleared before both card sets are regenerated, so no actions
            // are left over from an earlier table version.
            cardModificatorActions.Clear();
            cardModificatorActions2.Clear();
            cardModificatorParams2.Clear();

            generateCardsActions(cards);
            generateCardsActions(megaCards);

            // The lookup arrays are allocated once and reused. Entries are overwritten, never
            // cleared, so a state that has no card keeps its old id.
            if (bodyStateID == null) bodyStateID = new ulong[2];
            for (int i = 0; i < cards.cardBodyState.count; i++)
            {
                // The state value is used directly as an index, so it must stay below the array
                // length of 2. The move and weapon arrays hold 3 entries and the aim array holds
                // 2.
                bodyStateID[(uint)cards.cardBodyState.data[i].state] = cards.cardBodyState.ids[i];
            }
            if (moveStateID == null) moveStateID = new ulong[3];
            for (int i = 0; i < cards.cardMoveState.count; i++)
            {
                moveStateID[(uint)cards.cardMoveState.data[i].state] = cards.cardMoveState.ids[i];
            }

            if (aimStateID == null) aimStateID = new ulong[2];
            for (int i = 0; i < cards.cardAimState.count; i++)
            {
                aimStateID[(uint)cards.cardAimState.data[i].state] = cards.cardAimState.ids[i];
            }

            if (weaponStateID == null) weaponStateID = new ulong[3];
            // First throws when no card has this name, so all three weapon cards must exist in the
            // card table.
            weaponStateID[(uint)WeaponState.BrandNew] = cards.card.First(c => c.name == "weapon_brandnew");
            weaponStateID[(uint)WeaponState.Worn] = cards.card.First(c => c.name == "weapon_worn");
            weaponStateID[(uint)WeaponState.Broken] = cards.card.First(c => c.name == "weapon_broken");
        }

        [ProcessorMakerAttribute(ProcessorName.PrepareMegaCardsWeapon)]
        public static Action<GameState> MakeProcessorPrepareMegaCardsWeapon(QueryExecutor queryExecutor)
        {
            var queryMegaWeaponItems = new Query()
                    .Join<GameStateTables>()
                    .Components<ForgeMegaCardWeapon>(ts => ts.forgeMegaCardWeapon)
                    .Prepare(queryExecutor);

            var queryUpgrades = new Query()
                    .Join<CardTables>()
                    .Components<CardWeaponLevel>(ts => ts.cardWeaponLevel)
                    .Join<IdTables>(ts => ts.cardWeaponLevel, c => c.weapon)
                    .Components(ts => ts.ids)
                    .Prepare(queryExecutor);

            var queryMods = new Query()
                    .Join<GameStateTables>()
                    .Components<WeaponMod>(ts => ts.weaponMod)
                    .Join<IdTables>(ts => ts.weaponMod, c => c.weapon)
                    .Components(ts => ts.ids)
                    .Prepare(queryExecutor);

            IdTables idTables = new IdTables();

#if REPEATED_COPY
            return gamestate =>
            {
                queryMegaWeaponItems.Exec(gamestate, (ctx, ids) =>
                {
                    while (ids.MoveNext())
                    {
                        var megaidx = ctx.tables.forgeMegaCardWeapon.megaCard[ids.Current];
                        // The parameterizer is shared, so it is reset before each mega card to
                        // keep flags from one card out of the next.
                        CardTables.Parameterizer.ResetInstance();
                        // Every short name contained in this mega card's short name is flagged. A
                        // name always contains itself, so the card's own index is always flagged.
                        for (int i = 0; i < ENameLookup<Item.MegaCard>.shortNameTable.Length; i++)
                        {
                            if (ENameLookup<Item.MegaCard>.shortNameTable[megaidx].Contains(ENameLookup<Item.MegaCard>.shortNameTable[i]))
                            {
                                CardTables.Parameterizer.FlagO(i);
                            }
                        }
                        // The ids are built in brandnew, worn, broken order, the same order as
                        // weaponStateID.
                        var ids0 = idTables.Alloc(CardTables.Parameterizer.E2T(ENameLookup<Card.Weapon>.GetShortName("weapon_brandnew")));
                        var ids1 = idTables.Alloc(CardTables.Parameterizer.E2T(ENameLookup<Card.Weapon>.GetShortName("weapon_worn")));
                        var ids2 = idTables.Alloc(CardTables.Parameterizer.E2T(ENameLookup<Card.Weapon>.GetShortName("weapon_broken")));
                        ids0 = ids0.Append(ids1).Append(ids2);

                        queryUpgrades.Exec(ctx, ids0, (Query.Context<IdTables> ctx2, ulong upgid, IdTables weaponid, CardTables ts) =>
                        {
                            // The path is cleared and then replaced with a copy of the current
                            // parameterizer path, so earlier upgrades do not pile up.
                            ts.cardWeaponLevel.path[upgid].Clear();
                            ts.cardWeaponLevel.path[upgid] = ts.cardWeaponLevel.path[upgid].Append(CardTables.Parameterizer.CpyPath());
                        });
                    }
                    // Disposing the cursor here ends the iteration for this pass.
                    ids.Dispose();
                });
                // The second pass runs after every path has been reset, so mod paths are appended
                // onto fresh upgrade paths.
                queryMegaWeaponItems.Exec<IdTables>(gamestate, idTables, (ctx, ids, itable) =>
                {
                    while (ids.MoveNext())
                    {
                        var megaidx = ctx.tables.forgeMegaCardWeapon.megaCard[ids.Current];
                        CardTables.Parameterizer.ResetInstance();
                        for (int i = 0; i < ENameLookup<Item.MegaCard>.shortNameTable.Length; i++)
                        {
                            if (ENameLookup<Item.MegaCard>.shortNameTable[megaidx].Contains(ENameLookup<Item.MegaCard>.shortNameTable[i]))
                            {
                                CardTables.Parameterizer.FlagO(i);
                            }
                        }

                        var ids0 = idTables.Alloc(CardTables.Parameterizer.E2T(ENameLookup<Card.Weapon>.GetShortName("weapon_brandnew")));
                        var ids0_ = idTables.Alloc(CardTables.Parameterizer.E2T(ENameLookup<Card.Weapon>.GetShortName("weapon_worn")));
                        var ids0__ = idTables.Alloc(CardTables.Parameterizer.E2T(ENameLookup<Card.Weapon>.GetShortName("weapon_broken")));
                        ids0 = ids0.Append(ids0_).Append(ids0__);

                        queryUpgrades.Exec(ctx, ids0, (Query.Context<IdTables> ctx2, ulong upgid, IdTables weaponid, CardTables ts) =>
                        {
                            queryMods.Exec(ctx2, weaponid, (Query.Context<IdTables> ctx3, ulong modid, IdTables ids2, CardTables ts2) =>
                            {
                                ts.cardWeaponLevel.path[upgid] = ts.cardWeaponLevel.path[upgid].Append(ts2.cardWeaponModLevel.path[modid]);
                            });
                        });
                    }
                    ids.Dispose();
                });
            };
#else
            return new CardModificatorQueries { queryMegaWeaponItems = queryMegaWeaponItems, queryUpgrades = queryUpgrades, queryMods = queryMods, idTables = idTables }.CreateMegaCardFor;
#endif
        }

        [ProcessorMakerAttribute(ProcessorName.Aiming)]
        public static Action<GameState> MakeProcessorAiming(QueryExecutor queryExecutor)
        {
            var query = new Query()
                    .Join<GameStateTables>()
                    .Components<Aiming, CharacterState, CharacterSheetParams>(ts=>ts.aiming, ts=>ts.characterState, ts=>ts.characterSheetParams)
                    .Prepare(queryExecutor);

#if REPEATED_COPY
            return gamestate =>
            {
                query.Exec(gamestate, gamestate.tables, (ctx, ids, cips, ccb, ccccharacterSheet) =>
                {
                    while (ids.MoveNext())
                    {
                        var tch = ids.Current;
                        CardTables.Parameterizer.ResetInstance();

                        // Fading starts at 1 each tick. The card action adds to it, so the result
                        // is 1 plus the computed term.
                        ctx.tables.aiming.trajectoryFading[ids.Current] = 1F;
                        ProduceCardProcessingActions(ctx.tables.characterStateCards.aimCardInUse[cips.characterStateCards[ids.Current]], CardTables.AimCard.TrajectoryFading,
                            (state, time, clientId, characterID, cardId) =>
                            {
                                var traFading = ctx.tables.aiming.trajectoryFading[ids.Current];
                                // InverseLerp clamps to 0..1; tiredness at half the card threshold
                                // gives 0.5.
                                var tirednessMultiplier = Mathf.InverseLerp(0F, ctx.tables.cardsToUse.tirednessThreshold[cardId], ctx.tables.characterStateCards.tiredness[cips.characterStateCards[ids.Current]]);

                                var pos = ctx.tables.positionClient.position[cips.nodePosition[ids.Current]];

                                // Falling gives 0, climbing 0.5 and a trolley 0.7. Jumping gives
                                // 1.2 times tiredness over the threshold, which is not clamped.
                                // Every other state gives 1.
                                traFading = ((pos.state == NodeState.OnPlatformFalling) ? 0F
                                           : ((pos.state == NodeState.OnPlatformClimbing) ? 0.5F
                                           : ((pos.state == NodeState.OnTrolley) ? 0.7F
                                           : ((pos.state != NodeState.OnPlatformJumping) ? 1F :
                                                 (1.2F * (ctx.tables.characterStateCards.tiredness[cips.characterStateCards[ids.Current]]
                                                         / ctx.tables.cardsToUse.tirednessThreshold[cardId]))))));

                                if (ctx.tables.aim.state[ids.Current] == AimState.Iron)
                                {
                                    // Iron sights add 0.6 for each unit of trace length below 2; a
                                    // trace length of 1.5 adds 0.3.
                                    traFading += 0.6F * (2F - ctx.tables.aiming.traceLength[ids.Current]);
                                }

                                if (ctx.tables.aiming.haveAimPos[ids.Current])
                                {
                                    // This scaling is applied only when an aim position exists.
                                    // Running uses runningAimTrace, strafing uses strafeAimTrace,
                                    // and any other move state leaves the value unchanged.
                                    if (ctx.tables.characterState.moveState.Get(ids.Current) != MoveState.Run)
                                    {
                                        // With strafeAimTrace 0.6 and tiredness 0.5, the factor is
                                        // 1 - 0.4 * 0.5 = 0.8.
                                        traFading *= ((ctx.tables.characterState.moveState.Get(ids.Current) != MoveState.RunSide) ? 1f : 1f - (1f - ctx.tables.weaponKindParams.strafeAimTrace.GetCopy(cips.kind[tch])) * tirednessMultiplier);
                                    }
                                    else
                                    {
                                        traFading *= 1f - (1f - ctx.tables.weaponKindParams.runningAimTrace.GetCopy(cips.kind[tch])) * tirednessMultiplier;
                                    }
                                }
                                // Only the client that owns the character and is aiming uses its
                                // dispersion radius; everyone else uses 1.
                                var traceDeviation = cips.charSheetParams[ids.Current].traceDeviation(((tch == clientId) && ctx.tables.aim.state[ids.Current] != AimState.NoAim) ? ctx.tables.aiming.dispersionRadius[ids.Current] : 1f);

                                ctx.tables.aiming.trajectoryFading[ids.Current] += traFading;
                                ctx.tables.characterSheetParams.traceDeviation[ids.Current] = traceDeviation;
                                ctx.tables.inputEvents.viewAngles[clientId]
                                .NormalizedInto(ctx.tables.aiming.traceDirStreifed[ids.Current]);

                            });
                    }
                    // The cursor is rewound by the character sheet count for the next pass.
                    ids.Revert(ccccharacterSheet.id.Count);
                });
            };
#else
            return gamestate => query.Exec(gamestate, gamestate.tables, ad.ly.UpdateAiming);
#endif
        }

        [ProcessorMakerAttribute(ProcessorName.Endurance)]
        public static Action<GameState> MakeProcessorEndurance(QueryExecutor queryExecutor)
        {
            var query = new Query()
                    .Join<GameStateTables>()
                    .Components<Endurance, CharacterState, CharacterSheetParams>(ts => ts.endurance, ts => ts.characterState, ts => ts.characterSheetParams)
                    .Prepare(queryExecutor);

#if REPEATED_COPY
            return gamestate =>
            {
                query.Exec(gamestate, gamestate.tables, (ctx, ids, cips, ccc, cc) =>
                {
                    while (ids.MoveNext())
                    {
                        var tch = ids.Current;

                        CardTables.Parameterizer.ResetInstance();
                        ProduceCardProcessingActions(ctx.tables.characterStateCards.moveCardInUse[cips.characterStateCards[ids.Current]], CardTables.MoveCard.TrajectoryFading,
                            (state, time, clientId, characterID, cardID) =>
                            {
                                // Speed is scaled only while the endurance duration is zero. The
                                // table holds three entries for each platform speed; platform
                                // speed 2 and move state 1 read entry 7.
                                if (ctx.tables.endurance.duration[tch] == 0)
                                {
                                    ctx.tables.place.speed[cips.nodePosition[ids.Current]] =
                                        ctx.tables.place.speed[cips.nodePosition[ids.Current]] *
                                            ctx.tables.moveSpeed.moveSpeed[ctx.tables.place.platformSpeed[ctx.tables.positionClient.position[cips.nodePosition[ids.Current]].platform] * 3 + (int)ctx.tables.characterState.moveState[tch]];
                                }

                                var pos = ctx.tables.positionClient.position[cips.nodePosition[ids.Current]];
                                // The XOR means that strafing in one of the listed node states and
                                // iron aiming below a platform cancel each other out when both
                                // apply.
                                var trajectoryPointed = ((pos.state == NodeState.OnPlatformJumping || pos.state == NodeState.AboveTrolley || pos.state == NodeState.BelowPlatform) && (ctx.tables.characterState.moveState[tch] == MoveState.RunSide)) ^ ((pos.state == NodeState.BelowPlatform) && (ctx.tables.characterState.aimState[tch] == (byte)AimState.Iron));

                                var moveState = ctx.tables.characterState.moveState[tch];
                                var bodyState = ctx.tables.characterState.bodyState[tch];

                                // The index packs moveState >> 2 with bodyState << 2. Move state 5
                                // and body state 1 give 1 | 4 = 5.
                                var bodyMoveBonus = ctx.tables.bodyMoveBonus.bonus[ctx.tables.bodyMoveBonus.bodyState[(uint)moveState >> 2 | ((uint)bodyState << 2)]];

                                // Fading grows with speed and the largest aim direction component,
                                // and shrinks with the kind's fading speed and the trace length. A
                                // body and move bonus of 1 scales it by 1.6.
                                var traFading = (1.0F + 0.6F * bodyMoveBonus) *
                                ctx.tables.endurance.speed[tch] *
                                ctx.tables.aiming.traceDirStreifed[cc.aiming[ids.Current]].MaxAbs() /
                                (ctx.tables.weaponKindParams.traceFadingSpeed[cips.kind[ids.Current]] *
                                ctx.tables.aiming.traceLength[cc.aiming[ids.Current]]);

                                if (clientId == tch && ctx.tables.aim.state[tch] != AimState.NoAim)
                                {
                                    // Only the owning client, while aiming, adds the grounding
                                    // term, scaled between 0.1 and 1 by the dispersion radius.
                                    traFading += ctx.tables.endurance.grounding[tch] * Mathf.Lerp(0.1f, 1f, ctx.tables.aiming.dispersionRadius[cc.aiming[ids.Current]]) * bodyMoveBonus;
                                }

                                if (trajectoryPointed)
                                {
                                    // InverseLerp clamps to 0..1, so pointed trajectories can only
                                    // reduce the fading.
                                    traFading *= Mathf.InverseLerp(1f, ctx.tables.weaponKindParams.strafeAimTrace[cips.kind[ids.Current]], bodyMoveBonus);
                                }

                                ctx.tables.aiming.trajectoryFading[cc.aiming[ids.Current]] += traFading * ctx.tables.bodyMoveBonus.multiplierShot[ctx.tables.bodyMoveBonus.bodyState[(uint)moveState >> 2 | ((uint)bodyState << 2)]];
                            });

                        ProduceCardProcessingActions(ctx.tables.characterStateCards.aimCardInUse[cips.characterStateCards[ids.Current]], CardTables.AimCard.Coherence,
                            (state, time, clientId, characterID, cardID) =>
                            {
                                var positionThreshold = ctx.tables.cardsToUse.enduranceThreshold[cardID] * ctx.tables.endurance.speed.GetCopy(characterID)
                                                    + ctx.tables.endurance.grounding.GetCopy(characterID);

                                // Below the threshold, coherence restarts from the current total
                                // velocity. At or above it, the velocity beyond the threshold is
                                // added onto the current coherence.
                                if (ctx.tables.endurance.weaponCoherence.GetCopy(characterID) < positionThreshold)
                                {
                                    ctx.tables.endurance.weaponCoherence.Set(characterID, ctx.tables.aiming.totalVelocity.GetCopy(cc.aiming[ids.Current]));
                                }
                                else
                                {
                                    ctx.tables.endurance.weaponCoherence.Set(characterID, ctx.tables.endurance.weaponCoherence.GetCopy(characterID)
                                            + ctx.tables.aiming.totalVelocity.GetCopy(cc.aiming[ids.Current]) - positionThreshold);
                                }
                            });
                    }

                    ids.Revert(cc.id.Count);
                });
            };
#else
            return gamestate => query.Exec(gamestate, gamestate.tables, ad.ly.UpdateEndurance);
#endif
        }

        [ProcessorMakerAttribute(ProcessorName.StoreScoreInfo)]
        public static Action<GameState> MakeProcessorStoreScoreInfo(QueryExecutor queryExecutor)
        {
            var queryScore = new Query()
                    .Join<GameStateTables>()
                    .Components<Avatar>(ts => ts.avatar)
                    .Join<GameStateTables>(ts => ts.avatar, c => c.client)
                    .Components<Client>(ts => ts.client)
                    .Join<MatchStateTables>()
                    .Components<ClientScore>(ts => ts.liveScore)
                    .Prepare(queryExecutor);

            var queryJump = new Query()
                    .Join<InputActionTables>()
                    .Components<MoveAction, InputAction>(ts => ts.moveAction, ts => ts.inputAction)
                    .Join<IdTables>(ts => ts.inputAction, c => c.character)
                        .Components(ts => ts.ids)
                    .Prepare(queryExecutor);

            IdTables tmpIdList = new IdTables();

#if REPEATED_COPY
            return gamestate =>
            {
                queryScore.Exec(gamestate, gamestate.tables, gamestate.matchState,
                    (ctx, ids, comp, mqids, mqcomp, scids, sccomp) =>
                    {
                        // Jump records are looked up only once game time has reached 5.
                        const int jumpRecordTime = 5;

                        tmpIdList.Reset();

                        scids.Reset();
                        while (scids.MoveNext())
                        {
                            while (mqids.MoveNext())
                            {
                                if (mqcomp.client[mqids.Current] == comp.id[ids.Current])
                                {
                                    ulong id;
                                    // prevJump is written for every matching move action. If more
                                    // than one matches, the last one is kept.
                                    sccomp.prevJump[scids.Current] = new JumpAction(gamestate.cards, scids.Current.id, mqcomp.moveAction.card[mqids.Current]);
                                    if (gamestate.Time >= jumpRecordTime && queryJump.Exec(mqids, gamestate.tables, jumpRecordTime, out id))
                                        sccomp.jump[scids.Current] = new JumpAction(gamestate.cards, id);
                                    tmpIdList.Append(scids.Current);
                                }
                            }
                            mqids.Revert(mqcomp.id.Count);
                        }
                        // The score cursor is rewound by the number of rows that were touched.
                        scids.Revert(tmpIdList.Count);

                        // Per-tick temporary scores are added only in Gameplay mode; jump records
                        // are kept in every mode.
                        if (IsScoringEnabled(ctx))
                        {
                            scids.Dispose();
                            while (ids.MoveNext())
                            {
                                var tch = ids.Current;

                                tmpIdList.Reset();

                                scids.Reset();
                                while (scids.MoveNext())
                                {
                                    if (sccomp.client[scids.Current] == comp.id[ids.Current])
                                    {
                                        // A character's temporary score goes to the first live
                                        // score whose client matches, and only to that one.
                                        sccomp.score[scids.Current] += ctx.tables.tempScore.score[tch];
                                        tmpIdList.Append(scids.Current);
                                        break;
                                    }
                                }
                                scids.Revert(tmpIdList.Count);
                            }
                        }
                    });
            };
#else
            return new ScoreTracking { queryScore = queryScore, queryJump = queryJump, tmpIdList = tmpIdList }.CalculateAvatarScore;
#endif
        }

        [ProcessorMakerAttribute(ProcessorName.UpdateTotalScore)]
        public static Action<GameState> MakeProcessorUpdateTotalScore(QueryExecutor queryExecutor)
        {
            var queryUpdateTotal = new Query()
                    .Join<MatchStateTables>()
                    .Components<UpdateTotalAndBestScore, ClientScore, ClientScore, ClientScore>(ts => ts.updateTotalAndBestScore, ts => ts.totalScore, ts => ts.bestScore, ts => ts.liveScore)
                    .Prepare(queryExecutor);

            return gamestate =>
            {
#if REPEATED_COPY
                queryUpdateTotal.Exec(gamestate, gamestate.matchState, (ctx, ids, comp, tcomp, bcomp, tmcomp) =>
                    {
                        while (ids.MoveNext())
                        {
                            // The live score is replaced by the total, not added to.
                            tmcomp.score[comp.liveScore[ids.Current]] = tcomp.score[comp.totalScore[ids.Current]];
                            // Best is updated only when the new score is strictly higher; a tie
                            // keeps the earlier best record.
                            if (tmcomp.bestScore[comp.bestScore[ids.Current]] < tmcomp.score[comp.liveScore[ids.Current]])
                            {
                                bcomp.Value[bcomp.id[ids.Current]] = tcomp.Value[comp.totalScore[ids.Current]];
                                bcomp.Player[bcomp.id[ids.Current]] = tcomp.Player[comp.totalScore[ids.Current]];
                                bcomp.Time[bcomp.id[ids.Current]] = tcomp.Time[comp.totalScore[ids.Current]];

                                tmcomp.bestScore[comp.bestScore[ids.Current]] = tmcomp.score[comp.liveScore[ids.Current]];
                            }
                        }
                    });
#else
                queryUpdateTotal.Exec(gamestate, gamestate.matchState, ad.ly.MergeScores);
#endif
                // Requests are cleared after the pass, so each request is applied only once.
                gamestate.matchState.updateTotalAndBestScore.Clear();
            };
        }

        [ProcessorMakerAttribute(ProcessorName.ScoreShots)]
        public static Action<GameState> MakeProcessorScoreShots(QueryExecutor queryExecutor)
        {
            var queryShots = new Query()
                .Join<GameStateTables>()
                .Components<WeaponShotEffect>(ts => ts.weaponShotEffect, (c, t) => c.shotTime == t - 1)
                .Join<GameStateTables>(ts => ts.weaponShotEffect, c => c.shooter)
                .Components<CharacterState, Avatar>(ts=>ts.characterState, ts=>ts.avatar)
                .Join<MatchStateTables>(ts => ts.avatar, c=>c.client)
                .Components<ClientScore>(ts=>ts.liveScore)
                .Prepare(queryExecutor);

            var queryHits = new Query()
                .Join<GameStateTables>()
                .Components<Damage>(ts => ts.damage, c => c.dmgType == Damage.DamageType.Shot)
                .Join<MatchStateTables>(ts => ts.damage, c => c.attackerClient)
                .Components<ClientScore>(ts => ts.liveScore)
                .Prepare(queryExecutor);

            return gamestate =>
            {
                // Neither shots nor hits score outside Gameplay mode.
                if (!IsScoringEnabled(gamestate)) return;

#if REPEATED_COPY
                queryShots.Exec(gamestate, gamestate.tables, gamestate.tables, gamestate.matchState, gamestate.Time,
                    (ctx, ids, sccomp, scids, scomp, shidx, swcomp, cscomp, cosid) =>
                    {
                        swcomp.Value[shidx] = cscomp.weaponShotValue[scomp.kind[scids.Current]];
                        // Only shots fired on the previous tick pass the query filter.
                        scomp.shotTime[shidx] = swcomp.shotTime[shidx];
                        scomp.shotTarget[shidx] = cscomp.shotTargetValue[scomp.kind[scids.Current]];
                        sccomp.shots[cosid.Current].SetupShot(ctx.tables.perks, swcomp.Value[ids.Current]);
                    });

                queryHits.Exec(gamestate, gamestate.tables, gamestate.matchState, (ctx, ids, comp, scids, sccomp) =>
                {
                    while (ids.MoveNext())
                    {
                        float staminaBonus = 0;
                        float dedicationCoefficient = 0;
                        float hitBonus = 0;

                        // Hits on a target that is not alive add 0 to the score.
                        bool attackerAlive = (ctx.tables.characterState.bodyState.Get(ctx.tables.spawnInfo.targetWearModel[ids.Current]) & Common.Game.BodyState.Alive) > 0;
                        if (attackerAlive)
                        {
                            EnumRef<MovementState> movState = new EnumRef<MovementState>(ctx.tables.characterState.movementState.GetCopy(ctx.tables.spawnInfo.targetWearModel[ids.Current]), ctx.tables.characterState.movementState.GetVersion(ctx.tables.spawnInfo.targetWearModel[ids.Current]));

                            EnumRef<Weapon.Grip> grip = new EnumRef<Weapon.Grip>(ctx.tables.currentWeapon.grip.GetCopy(ctx.tables.spawnInfo.targetWearModel[ids.Current]), ctx.tables.currentWeapon.grip.GetVersion(ctx.tables.spawnInfo.targetWearModel[ids.Current]));
                            int movProp = ctx.tables.movementStateParams.shotStaminaBonus.GetCopy(movState.Kind());
                            float staminaBonus2 = ctx.tables.characterSheetParams.perks[ctx.tables.spawnInfo.targetWearModel[ids.Current]].stamina * .85f / 100f;

                            Client client;
                            if (ctx.tables.client.name.CopyIfExists(ctx.tables.spawnInfo.targetWearModel[ids.Current], out client))
                            {
                                ClientScore score;
                                if (comp.liveScore.CopyIfExists(client.score, out score))
                                {
                                    // The inner value is on a 0..100 scale, so any health loss
                                    // below 85 clamps to 1 and gives 0.5, and a loss of 85 gives
                                    // 0. The stamina factor therefore ranges from 0.35 to 0.85.
                                    float reg = Mathf.InverseLerp(0.5f, 0.9f, (1 - (float)score.healthLose / 85f) * 100) * 0.5f;
                                    staminaBonus2 = ctx.tables.characterSheetParams.perks[ctx.tables.spawnInfo.targetWearModel[ids.Current]].stamina * (reg + 0.35f) / 100f;
                                }
                                if (score.shotBounty)
                                {
                                    // A shot bounty adds a quarter of maxPoints for the client's
                                    // level on top of the multiplied score.
                                    hitBonus = ctx.tables.client.maxPoints[client.levelState.level] / 4;
                                }
                            }

                            // Endurance 50 with staminaBonus2 0.5 gives 2 + (1 * 0.5) / 0.91,
                            // which is about 2.55.
                            staminaBonus = 2f + ((2f - 2f * staminaBonus2) * ((float)ctx.tables.characterSheetParams.endurance[ctx.tables.spawnInfo.targetWearModel[ids.Current]] / 100f) / .91f);

                            // This replaces the value above: 1.25 for any grip, 0 for no grip,
                            // plus the movement multiple of it.
                            staminaBonus = ((grip == Weapon.Grip.NoGrip) ? 0f : 1.25f) + (movProp * staminaBonus);

                            Client client2;
                            Avatar avatar;
                            if (ctx.tables.damage.target.CopyIfExists(ctx.tables.damage.id[ids.Current], out avatar))
                                if (ctx.tables.avatar.client.CopyIfExists(avatar.id, out client2))
                                    if (ctx.tables.client.name.CopyIfExists(ctx.tables.damage.instigator[ids.Current], out client2))
                                    {
                                        // The level gap is bucketed in steps of 10 and clamped to
                                        // 0..5. A gap of 25 gives 5, a negative gap gives 10, and
                                        // a gap of 50 or more gives 0. When no client link is
                                        // found, the coefficient stays 0 and the product is 0.
                                        dedicationCoefficient = new[] { 10, 7, 5, 3, 1, 0 }[(int)Mathf.Clamp((int)((client2.levelState.level - client.levelState.level) / 10), 0, 5)];
                                    }
                        }

                        // All branches share the same formula. Only Head uses the shooter's
                        // headshot perk instead of the bounty perk.
                        switch (ctx.tables.spawnInfo.target[ids.Current])
                        {
                            case Spawner.Targets.Head: sccomp.score[comp.liveScore[ctx.tables.damage.attackerClient[ids.Current]]] += attackerAlive ?
                                (int)(Score.Dmultikill
                               * staminaBonus * dedicationCoefficient
                               * ctx.tables.characterSheetParams.perks[ctx.tables.spawnInfo.targetWearModel[ids.Current]].bounty
                               * ctx.tables.characterSheetParams.perks[ctx.tables.damage.shooter[ids.Current]].headshot
                               ) + hitBonus :
                               0;
                                break;

                            case Spawner.Targets.Body: sccomp.score[comp.liveScore[ctx.tables.damage.attackerClient[ids.Current]]] += attackerAlive ?
                                (int)(Score.Dmultikill
                                 * staminaBonus * dedicationCoefficient
                                 * ctx.tables.characterSheetParams.perks[ctx.tables.spawnInfo.targetWearModel[ids.Current]].bounty
                                 * ctx.tables.characterSheetParams.perks[ctx.tables.damage.shooter[ids.Current]].bounty
                                 ) + hitBonus :
                                0;
                                break;

                            case Spawner.Targets.Pelvis: sccomp.score[comp.liveScore[ctx.tables.damage.attackerClient[ids.Current]]] += attackerAlive ?
                                 (int)(Score.Dmultikill
                                 * staminaBonus * dedicationCoefficient
                                 * ctx.tables.characterSheetParams.perks[ctx.tables.spawnInfo.targetWearModel[ids.Current]].bounty
                                 * ctx.tables.characterSheetParams.perks[ctx.tables.damage.shooter[ids.Current]].bounty
                                 ) + hitBonus :
                                0;
                                break;

                            default: sccomp.score[comp.liveScore[ctx.tables.damage.attackerClient[ids.Current]]] += attackerAlive ?
                                (int)(Score.Dmultikill
                                 * staminaBonus * dedicationCoefficient
                                 * ctx.tables.characterSheetParams.perks[ctx.tables.spawnInfo.targetWearModel[ids.Current]].bounty
                                 * ctx.tables.characterSheetParams.perks[ctx.tables.damage.shooter[ids.Current]].bounty
                                 ) + hitBonus :
                                0;
                                break;
                        }
                    };
                    ids.Revert(ctx.tables.damage.id.Count);
                });
#else
                queryShots.Exec(gamestate, gamestate.tables, gamestate.tables, gamestate.matchState, gamestate.Time, ad.ly.CountShot);
                queryHits.Exec(gamestate, gamestate.tables, gamestate.matchState, ad.ly.CountHit);
#endif
            };
        }

        public static bool IsScoringEnabled(GameState gs)
        {
            // The match mode is always read from match state row 1.
            return gs.matchState.matchState.GetCopy(1).matchMode == MatchMode.Gameplay;
        }

        [ProcessorMakerAttribute(ProcessorName.Hands)]
        public static Action<GameState> MakeProcessorHands(QueryExecutor queryExecutor)
        {
            var query = new Query()
                    .Join<GameStateTables>()
                    .Components<Hands>(ts => ts.hands, (c, t) => (c.state == Hands.State.HideWeapon || c.state == Hands.State.WeaponOff) && (c.endTime <= t))
                    .Prepare(queryExecutor);

#if REPEATED_COPY
            return gamestate =>
            {
                query.Exec(gamestate, gamestate.tables, gamestate.Time,
                    (ctx, ids, comp, tim) =>
                    {
                        while (ids.MoveNext())
                        {
                            // Every selected row becomes Ready on the same tick.
                            comp.state[ids.Current] = Hands.State.Ready;
                        }
                        ids.Dispose();
                    });
            };
#else
            return gamestate => query.Exec(gamestate, gamestate.tables, gamestate.Time, ad.ly.ToggleHands);
#endif
        }

        [ProcessorMakerAttribute(ProcessorName.Regeneration)]
        public static Action<GameState> MakeProcessorRegeneration(QueryExecutor queryExecutor)
        {
            var query = new Query()
                .Join<GameStateTables>()
                .Components<Regeneration, Health, CharacterSheetParams, Avatar>(ts=>ts.regeneration, ts=>ts.health, ts=>ts.characterSheetParams, ts=>ts.avatar)
                .Join<MatchStateTables>(ts=>ts.avatar, c=>c.client)
                .Components<ClientScore>(ts=>ts.liveScore)
                .Prepare(queryExecutor);

#if REPEATED_COPY
            return gamestate =>
            {
                query.Exec(gamestate, gamestate.tables, gamestate.matchState,
                    (ctx, ids, comp, hcomp, params_, avaids, scids, scomp) =>
                    {
                        // Health rows and score rows are advanced in lockstep, so they must be in
                        // the same order.
                        while (ids.MoveNext() && scids.MoveNext())
                        {
                            // Health already at the total is skipped, so regeneration never goes
                            // above totalHealth.
                            uint nextHealth = hcomp.currentHealth[comp.health[ids.Current]] + 1;
                            if (nextHealth > hcomp.totalHealth[comp.health[ids.Current]])
                                continue;
                            
                            // Health rises by 1 only on pulse times that are a multiple of the
                            // speed; a speed of 4 heals on every fourth pulse.
                            if (ctx.tables.pulse.time[ids.Current] % params_.speed[ids.Current] == 0)
                            {
                                // Health loss goes down together with the healed point and never
                                // falls below zero.
                                scomp.healthLose[scids.Current] = Math.Max(scomp.healthLose[scids.Current] - 1, 0);
                                hcomp.currentHealth[comp.health[ids.Current]] = nextHealth;
                            }
                        }
                        ids.Revert(ctx.tables.regeneration.id.Count);
                    });
            };
#else
            return gamestate => query.Exec(gamestate, gamestate.tables, gamestate.matchState, ad.ly.Regenerate);
#endif
        }
    }
}
