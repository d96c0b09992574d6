/*
 * Collects what the kill message shows about a killer, read from the game state for a death-log
 * entry. Init must run once first. It prepares a query over the killer avatar's equipped items,
 * joined with that avatar's health and current weapon, and stores the filler in a static delegate.
 * Every constructor call runs this delegate to fill the new object.
 */
using System;
using Common;
using Common.Game;
using ES;
using GameClient.UI.MainMenu;
using UnityEngine;

namespace GameClient.UI.HUD
{
    public class KillerInfo
    {
        public string KillerName { get; set; }
        public string WeaponName { get; set; }
        public string CapName { get; set; }
        public string JacketName { get; set; }
        public string PantsName { get; set; }

        public int Health { get; set; }
        public int Armor { get; set; }

        public int MaxHealth { get; set; }
        public int MaxArmor { get; set; }

        /// <summary>
        /// Null until Init runs; constructing a KillerInfo before then throws a
        /// NullReferenceException.
        /// </summary>
        private static Action<GameState, Common.Game.DeathLog, KillerInfo> FillInfo;

        public KillerInfo(GameState gs, Common.Game.DeathLog logEntry)
        {
            FillInfo(gs, logEntry, this);
        }

        public static void Init(QueryExecutor queryExecutor)
        {
            FillInfo = MakeProcessorFillKillerInfo(queryExecutor);
        }

        private static Action<GameState, Common.Game.DeathLog, KillerInfo> MakeProcessorFillKillerInfo(QueryExecutor queryExecutor)
        {
            var query = new Query().Join<GameStateTables>().Components<EquippedItem>(ts => ts.equippedItem)
                
                .Join<IdTables>(ts => ts.equippedItem, c => c.avatar).Components<EmptyIdComponent>(ts => ts.ids)
                
                .JoinTo1<GameStateTables>(ts => ts.equippedItem, c => c.avatar).Components<Health, CurrentWeapon>(ts => ts.health, ts => ts.currentWeapon)
                
                .Prepare(queryExecutor);

            return (gamestate, logEntry, self) =>
            {
                var helperIdList = GameMatch.instance.helperIdList;
                // The helper list is shared through GameMatch, so before each run it is cleared
                // and refilled with only the killer's avatar id.
                helperIdList.ids.Clear();
                helperIdList.ids.Add(logEntry.killerAvatarId);

                // The helper list is passed as the id source, and the join matches equipped items
                // by their avatar field against it. Fields for slots with no matching item stay
                // null.
                query.Exec(gamestate, gamestate.tables, helperIdList, gamestate.tables, (GameState gs, ulong itemId, ref EquippedItem equippedItem, ulong tmpId, ref EmptyIdComponent tmp, ulong healthId,
                    ref Health health, ref CurrentWeapon currentWeapon) =>
                {
                    // The item that is the avatar's current weapon supplies the weapon name,
                    // health and armor. If no equipped item matches, those numbers stay 0. Other
                    // items are sorted by slot, and slots other than hat, jacket and pants are
                    // ignored.
                    if (itemId == currentWeapon.weapon)
                    {
                        self.Health = health.hp;
                        self.Armor = health.ap;

                        self.MaxHealth = health.maxHp;
                        self.MaxArmor = health.maxAp;

                        self.WeaponName = ItemsManager.Instance.GetItemById(equippedItem.item).name;
                    }
                    else if ((equippedItem.slot == EquipmentSlot.Hat))
                    {
                        self.CapName = ItemsManager.Instance.GetItemById(equippedItem.item).name;
                    }
                    else if ((equippedItem.slot == EquipmentSlot.Jacket))
                    {
                        self.JacketName = ItemsManager.Instance.GetItemById(equippedItem.item).name;
                    }
                    else if ((equippedItem.slot == EquipmentSlot.Pants))
                    {
                        self.PantsName = ItemsManager.Instance.GetItemById(equippedItem.item).name;
                    }
                });

                Account account = new Account();
                // The account is looked up by the killer's user id. If it is absent, KillerName
                // stays null, and ShowKillMessage then hides the panel.
                if (!gamestate.profiles.account.TryGetCopy(logEntry.killerUserId, ref account))
                {
                    return;
                }
                
                self.KillerName = account.login;
            };
        }
    }
}
