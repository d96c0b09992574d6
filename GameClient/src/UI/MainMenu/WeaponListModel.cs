using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Common;

namespace GameClient.UI.MainMenu
{
    // Weapons data (all except ones, that are ordered in warehouse and loadouts)
    public class WeaponListModel
    {
        /// <summary>
        /// Costs to open one arsenal group: upgrade points with their price id, and hard currency
        /// with its purchase price id.
        /// </summary>
        public class ArsenalGroupOpenRequirement
        {
            public int upgradePoints;
            public int currencyAmount;
            public UInt64 priceId;
            public UInt64 forciblyPurchaisePriceId;
        }

        // Dictionary with value that shows, which requirements you meed to open the arsenal group with number, that is the key
        private Dictionary<int, ArsenalGroupOpenRequirement> arsenalGroupsOpenRequirements;
        public List<EquipItemPossession> PossessedWeapons = new List<EquipItemPossession>();
        List<EquipItemInfo> allWeapons = new List<EquipItemInfo>();
        #region view properties
        /// <summary>
        /// Builds the requirements table and the sorted list of owned weapons right away; this
        /// throws if the arsenal bundles produce no requirements.
        /// </summary>
        public WeaponListModel()
        {
            UpdatePossessedWeapons();
        }
        #endregion
        #region getters
        public EquipItemPossession EquippedWeapon
        {
            get { return GameClient.Network.LobbyNet.instance.CurrentProfile.CurrentLoadout.Content[EquipmentSlot.Weapon]; }
        }
        public List<EquipItemInfo> AllWeapons
        {
            // The list is filled once, skipping leased items, but it is sorted again on every read
            // because ownership changes the order.
            get
            {
                if (allWeapons.Count == 0)
                {
                    foreach (var instance in ItemsManager.Instance.EquipItems)
                    {
                        if (instance.Slot == EquipmentSlot.Weapon && !(instance is LeaseEquipItemInfo))
                        {
                            allWeapons.Add(instance);
                        }
                    }
                }

                allWeapons.Sort(CompareItemsByCost);

                return allWeapons;
            }
        }

        // Amount of the maximum groups, that can be opened
        public int GroupsMaxAmount { get { return ItemsManager.Instance.GetItemById(ItemsManager.Instance.ArsenalGroupId).possessionLimit; } }
     
        // Number of arsenal group, which player has opened
        public int UsersArsenalGroup { get { return GameClient.Network.LobbyNet.instance.CurrentProfile.ArsenalGroup; } }

        // How much upgrade must be done to open new arsenal group
        public int UpgradePointsRequirement
        {
            get
            {
                if (arsenalGroupsOpenRequirements == null)
                    FillArsenalGroupRequirements();
                
                // Key UsersArsenalGroup + 1 is the next group; at or above the maximum group this
                // returns 0 instead of looking up a key.
                return UsersArsenalGroup < GroupsMaxAmount ? arsenalGroupsOpenRequirements[UsersArsenalGroup + 1].upgradePoints : 0;
            }
        }

        // Get the price id of the bundle of opening next arsenal group
        public UInt64 GroupOpenPriceId
        {
            get
            {
                if (arsenalGroupsOpenRequirements == null)
                    FillArsenalGroupRequirements();

                return UsersArsenalGroup < GroupsMaxAmount ? arsenalGroupsOpenRequirements[UsersArsenalGroup + 1].priceId : 0;
            }
        }

        // Amount of currency to open next group of arsenal (after the one that is already opened)
        public int CurrencyRequirement
        {
            get
            {
                if (arsenalGroupsOpenRequirements == null)
                    FillArsenalGroupRequirements();

                return UsersArsenalGroup < GroupsMaxAmount ? arsenalGroupsOpenRequirements[UsersArsenalGroup + 1].currencyAmount : 0;
            }
        }

        // Get the price id of buying the next arsenal group for hard currency
        public UInt64 GroupBuyPriceId
        {
            get
            {
                if (arsenalGroupsOpenRequirements == null)
                    FillArsenalGroupRequirements();

                return UsersArsenalGroup < GroupsMaxAmount ? arsenalGroupsOpenRequirements[UsersArsenalGroup + 1].forciblyPurchaisePriceId : 0;
            }
        }

        // Dictionary of requirements for buying new groups (index in the dictionary = number of group)
        // Where you can get the following requirements: How much to lease next group (item amount of number in the dictionary), what do you need (exp collection, hard currncy collection), 
        public Dictionary<int, ArsenalGroupOpenRequirement> GroupsRequirements
        {
            get
            {
                if (arsenalGroupsOpenRequirements == null)
                    FillArsenalGroupRequirements();

                return arsenalGroupsOpenRequirements;
            }
        }
        #endregion

        public void RefreshUserInfo()
        {
            UpdatePossessedWeapons();
        }

        /// <summary>
        /// Possessions are kept sorted because FindItemInPossessed relies on binary search over
        /// them.
        /// </summary>
        private void UpdatePossessedWeapons()
        {
            FillArsenalGroupRequirements();

            PossessedWeapons.Clear();

            foreach (var item in GameClient.Network.LobbyNet.instance.CurrentProfile.EquipItemPossessions)
            {
                if (item.Slot == EquipmentSlot.Weapon)
                {
                    PossessedWeapons.Add(item);
                }
            }
            
            // Uses the default comparison of EquipItemPossession; the binary search assumes this
            // sorts by Id in ascending order.
            PossessedWeapons.Sort();
        }

        // Binary search
        public EquipItemPossession FindItemInPossessed(UInt64 itemId)
        {
            Int32 right = PossessedWeapons.Count - 1;
            Int32 left = 0;
            Int32 middle = 0;

            if (PossessedWeapons.Count == 0)
            {
                return null;
            }
            if (PossessedWeapons[0].Id > itemId)
            {
                return null;
            }
            if (PossessedWeapons[PossessedWeapons.Count - 1].Id < itemId)
            {
                return null;
            }
            // Keeps right as a possible match: right = middle keeps it, and the last candidate is
            // checked after the loop.
            while (left < right)
            {
                middle = left + ((right - left) / 2);
                if (itemId == PossessedWeapons[(int)middle].Id)
                {
                    return PossessedWeapons[(int)middle];
                }
                if (itemId < PossessedWeapons[(int)middle].Id)
                {
                    right = middle;
                }
                else
                {
                    left = middle + 1;
                }
            }
            return PossessedWeapons[(int)right].Id == itemId ? PossessedWeapons[(int)right] : (null);
        }

        public int GetWeaponDamageReduce()
        {
            int health = EquippedWeapon.Health;

            // Health 80 or more means no penalty, 60 to 79 means worn, and below 60 means broken.
            if (health >= 80) { return 0; }

            if (health >= 60) { return EquipItemInfo.WornDamageReduce; }

            return EquipItemInfo.BrokenDamageReduce;
        }

        #region private methods
        /// <summary>
        /// Sorts null items first, then owned weapons before unowned ones; inside each group by
        /// soft currency cost, then by name.
        /// </summary>
        private int CompareItemsByCost(EquipItemInfo item1, EquipItemInfo item2)
        {
            if (item1 == null)
            {
                if (item2 == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            if (item2 == null)
            {
                return 1;
            }
            if (FindItemInPossessed(item1.Id) == null)
            {
                if (FindItemInPossessed(item2.Id) == null)
                {
                    if (item1.CraftRecipe.SoftCurrency > item2.CraftRecipe.SoftCurrency)
                    {
                        return 1;
                    }
                    if (item1.CraftRecipe.SoftCurrency < item2.CraftRecipe.SoftCurrency)
                    {
                        return -1;
                    }
                    return item1.Name.CompareTo(item2.Name);
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                if (FindItemInPossessed(item2.Id) == null)
                {
                    return -1;
                }
                if (item1.CraftRecipe.SoftCurrency > item2.CraftRecipe.SoftCurrency)
                {
                    return 1;
                }
                if (item1.CraftRecipe.SoftCurrency < item2.CraftRecipe.SoftCurrency)
                {
                    return -1;
                }
                return item1.Name.CompareTo(item2.Name);
            }
        }

        // Fill the dictionay with groups and their open requirements
        private void FillArsenalGroupRequirements()
        {
            // Iterate each available arsenal upgrade group
            foreach (var bundle in ItemsManager.Instance.GetBundleContentByItemId(ItemsManager.Instance.ArsenalGroupId))
            {
                // Create price dictionay to get the price (exp group amount, hard currency amount) of the openning
                List<PriceContent> prices = ItemsManager.Instance.GetPriceContentByBundleId(bundle.bundle);

                int groupToOpen = 0;
                int upgradeRequirement = 0;
                UInt64 upgradePriceId = 0;

                // Iterate each bundle requirement and select only arsenal_group and upgrade_points items
                // In theory group item must be always first, but in case if need, different order can be if, else-if
                foreach (var req in ItemsManager.Instance.GetBundleRequirementsByBundle(bundle.bundle))
                {
                    if (req.item == ItemsManager.Instance.ArsenalGroupId)
                    {
                        // Increased for 1, because if he wants to open the 2 group, he must already have arsenal_group equal to 1 
                        // (base group, every lobby with item limitation of 1 has free group)
                        groupToOpen = req.amount + 1;
                    }
                    else if (req.item == ItemsManager.Instance.UpgradePointsId)
                    {
                        upgradeRequirement = req.amount;
                        // Takes the first price row whose bundle matches; this throws if there is
                        // none.
                        upgradePriceId = GameClient.Network.LobbyNet.instance.Items.price
                            .First(price => price.bundle == bundle.bundle);
                    }
                }

                // Fill price dictionary with parameters, that has bundle ID (which is item id of arsenal group)
                if (arsenalGroupsOpenRequirements == null)
                    arsenalGroupsOpenRequirements = new Dictionary<int, ArsenalGroupOpenRequirement>();
                // If a bundle has no arsenal_group requirement, groupToOpen stays 0 and its data
                // goes under key 0.
                if (arsenalGroupsOpenRequirements.ContainsKey(groupToOpen) == false)
                    arsenalGroupsOpenRequirements.Add(groupToOpen, new ArsenalGroupOpenRequirement());
                
                // If there is any upgrade points bundle, add it to price
                if (upgradeRequirement != 0)
                {
                    arsenalGroupsOpenRequirements[groupToOpen].upgradePoints = upgradeRequirement;
                    arsenalGroupsOpenRequirements[groupToOpen].priceId = upgradePriceId;
                }
  
                // Iterate each requirement for arsenal group upgrade
                foreach (var price in prices)
                {
                    // A price row in upgrade points replaces the values taken from the bundle
                    // requirement.
                    if (price.currency == ItemsManager.Instance.UpgradePointsId)
                    {
                        arsenalGroupsOpenRequirements[groupToOpen].upgradePoints = price.amount;
                        arsenalGroupsOpenRequirements[groupToOpen].priceId = price.price;
                    }
                    else if (price.currency == ItemsManager.Instance.HardCurrencyId)
                    {
                        arsenalGroupsOpenRequirements[groupToOpen].currencyAmount = price.amount;
                        arsenalGroupsOpenRequirements[groupToOpen].forciblyPurchaisePriceId = price.price;
                    }
                }
            }

            // Throws only when no bundles were found at all; missing fields inside a group stay at
            // 0.
            if (arsenalGroupsOpenRequirements == null)
            {
                ClientMonitor.instance.Log.Error(
                    Common.Debug.LogTag.Client,
                    "Arsenal group requirements wasn't filled, check bundles for arsenal group ugrade");
                throw new System.Exception("Arsenal group requirements wasn't filled, check bundles for arsenal group ugrade");
            }
        }
        #endregion
    }
}
