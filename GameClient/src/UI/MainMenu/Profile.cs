/*
 * Client-side view of the logged-in player, read from LobbyNet's user and item tables. The
 * constructor prepares ES queries and wraps them in delegates. Reading Loadouts reruns the
 * equipped/loadout/possession join and rebuilds the loadout list each time. The possession getters
 * rebuild their lists by sorting each possession row into equipment, material or extractor.
 * Currency and stat values are the possession amounts of item ids from ItemsManager. Equip and
 * unequip requests go to the first loadout. UserId must be set before reading values keyed or
 * filtered by it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ES;
using Common;
using GameClient.Network;
using GameClient.UI.MainMenu;
using UnityEngine;


namespace GameClient.UI.MainMenu
{
    public class PossessionInfo
    {
        public ulong PossesionId;
    }
    /// <summary>
    /// Pairs an active-extractor row with its table id, which the row itself doesn't carry.
    /// </summary>
    public class ActiveExtractorInfo
    {
        public ulong Id;
        public global::Common.ActiveExtractor Extractor;
    }

    public class EquipInfo
    {
        public PossessionInfo Posession;
        public EquipmentSlot Slot;
    }

    public class LoadoutInfo
    {
        public string Name;
        public ulong Id;

        /// <summary>
        /// True only when the item's slot holds an entry with the same Id. The same item kept under
        /// another slot gives false.
        /// </summary>
        public bool IsContainsItem(EquipItemPossession item)
        {
            return Content.ContainsKey(item.Slot) && Content[item.Slot].Id == item.Id;
        }

        public Dictionary<EquipmentSlot, EquipItemPossession> Content =
            new Dictionary<EquipmentSlot, EquipItemPossession>();
    }

    public class Profile
    {
        public ulong UserId;
        public ulong SessionId;

        private readonly List<LoadoutInfo> loadouts = new List<LoadoutInfo>();
        private readonly List<EquipItemPossession> equipPossessions = new List<EquipItemPossession>();
        private readonly List<MaterialPossession> materialPossessions = new List<MaterialPossession>();
        private readonly List<int> possessedExtractorsSlots = new List<int>(); 

        /// <summary>
        /// Built in the constructor around the prepared queries, so each call runs a fresh query
        /// against the current tables.
        /// </summary>
        private Action queryLoadOuts;
        private Func<List<global::Common.ActiveExtractor>> queryExtractors;
        private Func<int, ActiveExtractorInfo> queryExtractor;
        private Func<Rating>  queryLeagueInfo;

        public Texture2D Avatar;

        public Profile()
        {
            // Each callback call gets one equipped row together with its loadout, that loadout's
            // account, the possession it points to and that possession's item. This is the input
            // queryLoadOuts groups into loadouts.
            var query = new ES.Query()
                .Join<UserTables>()
                .Components(ts => ts.equipped)
                .Join<UserTables>(ts => ts.equipped, (Equipped c) => c.loadout)
                .Components(ts => ts.loadout)
                .Join<UserTables>(ts => ts.loadout, (Loadout c) => c.account)
                .Components(ts => ts.account)
                .JoinTo1<UserTables>(ts => ts.equipped, (Equipped c) => c.possession)
                .Components(ts => ts.possession)
                .Join<ItemTables>(ts => ts.possession, (Possession c) => c.item)
                .Components(ts => ts.item)
                .Prepare(Singleton.Instance.QueryExecutor);

            // The filter reads the UserId field, which is set after construction, so the field's
            // current value is what counts.
            var extractorsQuery = new ES.Query()
                .Join<UserTables>()
                .Components(ts => ts.activeExtractor, (ActiveExtractor c) => c.account == UserId)
                .Prepare(Singleton.Instance.QueryExecutor);

            // No filter on the account here. queryLeagueInfo picks the player's row inside its
            // callback.
            var leagueQuery = new ES.Query()
                .Join<UserTables>()
                .Components(ts => ts.rating)
                .Prepare(Singleton.Instance.QueryExecutor);

            var query1 = new ES.Query()
                .Join<UserTables>()
                .Components(ts => ts.possessionUpgrade)
                .Prepare(Singleton.Instance.QueryExecutor);

            // Clears and rebuilds the list on each call, so LoadoutInfo objects from an earlier
            // read are no longer in it.
            queryLoadOuts = () =>
            {
                loadouts.Clear();
                query.Exec(null, LobbyNet.instance.Users, LobbyNet.instance.Users, LobbyNet.instance.Users,
                    LobbyNet.instance.Users, LobbyNet.instance.Items, 
                    (object gs, ulong eqId, ref Equipped eq, ulong loId, ref Loadout lo,
                        ulong userId, ref Account user,
                        ulong possId, ref global::Common.Possession possession, 
                        ulong itemId, ref global::Common.Item item
                        ) =>
                        {
                        // Rows for the same loadout id are merged into one LoadoutInfo, created
                        // when its first equipped row appears. List order is therefore the order
                        // in which loadouts are first met.
                        LoadoutInfo loadout = loadouts.FirstOrDefault(l => l.Id == loId);

                        if (loadout == null)
                        {
                            loadout = new LoadoutInfo
                            {
                                Id = loId,
                                Name = lo.name
                            };

                            loadouts.Add(loadout);
                        }

                        EquipItemInfo info =
                            ItemsManager.Instance.EquipItems.FirstOrDefault(i => i.Id == itemId);

                        if (info != null)
                        {
                            // Keyed by slot, so a later equipped row for the same slot replaces an
                            // earlier one. The level comes from the possession-upgrade table.
                            loadout.Content[eq.slot] = new EquipItemPossession(info,
                                GetPossessionLevel(possId),
                                possId,
                                possession.amount
                                );
                        }
                        else
                        {
                            // The item isn't a known equipment item. The slot is left out of the
                            // loadout and a warning is logged.
                            Debug.LogWarningFormat("Loadout '{0}', for slot '{1}' contains item id = {2}!",
                                loadout.Name, eq.slot, itemId);
                        }
                    });
            };

            // Gives default(Rating) when no row has the player's id.
            queryLeagueInfo = () =>
            {
                Rating result = default(Rating);
                leagueQuery.Exec(null, LobbyNet.instance.Users,
                    (object gs, ulong id, ref Rating rating) =>
                    {
                        if (id == UserId)
                        {
                            result = rating;
                            // This return only leaves the current callback call. Exec goes on
                            // scanning the remaining rows.
                            return;
                        }
                    });

                return result;
            };

            queryExtractors = () =>
            {
                List<global::Common.ActiveExtractor> result = new List<global::Common.ActiveExtractor>();
                extractorsQuery.Exec(null, LobbyNet.instance.Users,
                    (object gs, ulong extractorId, ref global::Common.ActiveExtractor extractor) =>
                    {
                        result.Add(extractor);
                    });

                return result;
            };

            // Scans every extractor of the account. If several share a slot, the last one scanned
            // is returned. Null when the slot is empty.
            queryExtractor = slot =>
            {
                ActiveExtractorInfo info = null;
                extractorsQuery.Exec(null, LobbyNet.instance.Users,
                    (object gs, ulong extractorId, ref global::Common.ActiveExtractor extractor) =>
                    {
                        if (extractor.slot == slot)
                        {
                            info = new ActiveExtractorInfo
                            {
                                Id = extractorId,
                                Extractor = extractor
                            };
                        }
                    });

                return info;
            };
        }

        /// <summary>
        /// CurrentLoadout reruns the loadout query, and at least one loadout must exist, since its
        /// Id is read directly.
        /// </summary>
        public void RequiestEquip(EquipItemPossession item, Action onComplete)
        {
            LobbyNet.instance.RequestEquip(item.PossessionId, CurrentLoadout.Id, item.Slot, onComplete);
        }

        public void RequiestUnequip(EquipmentSlot slot, Action onComplete)
        {
            LobbyNet.instance.RequestUnequip(CurrentLoadout.Id, slot, onComplete);
        }

        /// <summary>
        /// The first loadout in query order, or null when the player has none. Each read rebuilds
        /// the whole loadout list.
        /// </summary>
        public LoadoutInfo CurrentLoadout
        {
            get
            {
                return Loadouts.FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the status only while the expiry lies ahead of server time, taken as client now
        /// minus the offset. For example, expiry 12:00, client 12:03 and offset 5 min give 11:58,
        /// which leaves 2 min, so the status is returned; with 0 min or less the result is 0.
        /// </summary>
        public ulong GetSubscriptionStatus()
        {
            var subs = new CurrentSubscriptionStatus();
            LobbyNet.instance.Users.currentSubscriptionStatus.TryGetCopy(UserId,out subs);
            var untilExpire = subs.expireTime.Subtract(DateTime.Now.Subtract(MainMenuModel.ClientServerTimeDiff));

            return (untilExpire > TimeSpan.Zero) ? subs.status : 0;
        }
        
        /// <summary>
        /// Each read re-queries and refills the same list instance, so a list held by a caller
        /// changes under it.
        /// </summary>
        public List<LoadoutInfo> Loadouts
        {
            get
            {
                queryLoadOuts();
                return loadouts;
            }
        }

        /// <summary>
        /// Each of the three possession getters reruns UpdatePossessions, which refills all three
        /// lists.
        /// </summary>
        public List<EquipItemPossession> EquipItemPossessions
        {
            get
            {
                UpdatePossessions();
                return equipPossessions;        
            }
        }

        public List<MaterialPossession> MaterialPossessions
        {
            get
            {
                UpdatePossessions();
                // Uses MaterialPossession's default comparison.
                materialPossessions.Sort();
                return materialPossessions;
            }
        }

        public List<int> ExtractorPossessionsSlots
        {
            get
            {
                UpdatePossessions();
                return possessedExtractorsSlots;
            }
        }

        public Rating Rating
        {
            get
            {
                return queryLeagueInfo();
            }
        }

        /// <summary>
        /// Copies only the first Count entries of the table's data array into a new array. Rows
        /// aren't filtered by account here.
        /// </summary>
        public global::Common.ActiveExtractor[] QueryExtractorsInfo
        {
            get
            {
                int extractorCount = LobbyNet.instance.Users.activeExtractor.Count;
                global::Common.ActiveExtractor[] extractors = LobbyNet.instance.Users.activeExtractor.data;
                var result = new global::Common.ActiveExtractor[extractorCount];

                for (int i = 0; i < extractorCount; i++)
                {
                    result[i] = extractors[i];
                }

                return result;
            } 
        }

        /// <summary>
        /// The data and ids arrays are read side by side at the same position. Returns the first
        /// extractor in the given slot, or null.
        /// </summary>
        public ActiveExtractorInfo QueryExtractor(int index)
        {
            ActiveExtractorInfo extractorInfo = null;

            int extractorCount = LobbyNet.instance.Users.activeExtractor.Count;
            global::Common.ActiveExtractor[] extractors = LobbyNet.instance.Users.activeExtractor.data;
            ulong[] ids = LobbyNet.instance.Users.activeExtractor.ids;

            for (int i = 0; i < extractorCount; i++)
            {
                if (extractors[i].slot == index)
                {
                    extractorInfo = new ActiveExtractorInfo {Id = ids[i], Extractor = extractors[i]};
                    break;
                }
            }

            return extractorInfo;
        }

        public bool IsEquipped(EquipItemPossession selectedItem)
        {
			// Only the current, first loadout is checked.
			return CurrentLoadout.IsContainsItem (selectedItem);
        }

        /// <summary>
        /// This stat and those below are the possession amounts of fixed item ids that ItemsManager
        /// provides.
        /// </summary>
        public int HardCurrency
        {
            get { return GetItemsAmount(ItemsManager.Instance.HardCurrencyId); }
        }

        public int SoftCurrency
        {
            get { return GetItemsAmount(ItemsManager.Instance.SoftCurrencyId); }
        }

        public int Experience
        {
            get { return GetItemsAmount(ItemsManager.Instance.ExperienceId); }
        }

        public int Level
        {
            get { return GetItemsAmount(ItemsManager.Instance.LevelId); }
        }

        public int ArsenalGroup
        {
            get { return GetItemsAmount(ItemsManager.Instance.ArsenalGroupId); }
        }

        public int UpgradePoints
        {
            get { return GetItemsAmount(ItemsManager.Instance.UpgradePointsId); }
        }

        /// <summary>
        /// The account row is keyed by UserId.
        /// </summary>
        public string PlayerName
        {
            get { return LobbyNet.instance.Users.account.GetCopy(UserId).login; }
        }

        public int FreeNameChangesCount
        {
            get { return LobbyNet.instance.Users.account.GetCopy(UserId).freeNameChangesCount; }
        }

        public string VkProfilePictureUrl
        {
            get { return LobbyNet.instance.Users.account.GetCopy(UserId).avatarUrl; }
        }

        public ulong QueryPossessionId(ulong itemId)
        {
            return LobbyNet.instance.Users.possession.First(possession => possession.item == itemId);
        }

        private int GetPossessionLevel(ulong possessionId)
        {
            PossessionUpgrade possessionUpgrade;
            LobbyNet.instance.Users.possessionUpgrade.TryGetCopy(possessionId, out possessionUpgrade);
            return possessionUpgrade.level;
        }

        /// <summary>
        /// Rebuilds all three lists from the possession table. Each row is tried as an equipment
        /// item first, then as a craft material, then as an extractor, and isFinished stops it
        /// being filed twice. Both lookups use FirstOrDefault, which scans the whole item list once
        /// per possession row.
        /// </summary>
        private void UpdatePossessions()
        {
            equipPossessions.Clear();
            materialPossessions.Clear();
            possessedExtractorsSlots.Clear();
            int possessionsCount = LobbyNet.instance.Users.possession.Count;
            var possessionsData = LobbyNet.instance.Users.possession.data;
            var possessionIds = LobbyNet.instance.Users.possession.ids;
            for (int i = 0; i < possessionsCount; ++i)
            {
                bool isFinished = false;

                // Equip item possession
                if (!isFinished)
                {
                    var possessedItem = ItemsManager.Instance.EquipItems.FirstOrDefault(it => it.Id == possessionsData[i].item);
                    if (possessedItem != null)
                    {
                        EquipItemPossession item = new EquipItemPossession(possessedItem,
                                     GetPossessionLevel(possessionIds[i]), possessionIds[i], possessionsData[i].amount);
                        equipPossessions.Add(item);
                        isFinished = true;
                    }
                }

                // Material possession
                if (!isFinished)
                {
                    var material = ItemsManager.Instance.CraftMaterials.FirstOrDefault(it => it.Id == possessionsData[i].item);
                    if (material != null)
                    {
                        MaterialPossession item = new MaterialPossession(material, possessionsData[i].amount, possessionIds[i]);
                        materialPossessions.Add(item);
                        isFinished = true;
                    }
                }

                // Extractors possession
                if (!isFinished)
                {
                    // Every extractor entry whose id matches adds its slot. Two possessions of the
                    // same extractor item therefore add that slot twice.
                    foreach (var extractorInfo in ItemsManager.Instance.ExtractorsInfo)
                    {
                        if (extractorInfo.id == possessionsData[i].item)
                        {
                            possessedExtractorsSlots.Add(extractorInfo.slot);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the amount of the first possession row whose item matches.
        /// </summary>
        private int GetItemsAmount(ulong itemId)
        {
            Possession possession;
            LobbyNet.instance.Users.possession.TryCopyFirst(pos => pos.item == itemId, out possession);
            return possession.amount;
        }
    }
}
