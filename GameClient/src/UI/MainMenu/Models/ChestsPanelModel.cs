/*
 * Holds the chest shop's selection state (chosen price id, costs and selected item) and a chest
 * list from the item manager, sorted by each chest recipe's soft-currency cost from cheapest up.
 */
using System.Collections.Generic;
using Common;
using GameClient.Network;


namespace GameClient.UI.MainMenu.Models
{
    public class ChestsPanelModel
    {
        public ulong ChosedItemPriceId;
        public int ChoosedItemHardCurrencyCost;
        public int ChoosedItemSoftCurrencyCost;

        private List<ChestItemInfo> availableChests = new List<ChestItemInfo>();

        /// <summary>
        /// Filled on the first read. An empty chest list triggers a refresh on every read.
        /// </summary>
        public List<ChestItemInfo> AvailableChests
        {
            get
            {
                if (availableChests.Count == 0)
                {
                    RefreshUserInfo();
                }
                return availableChests;
            }
        }

        public BaseItemInfo selectedItem;

        public void RefreshUserInfo()
        {
            availableChests = ItemsManager.Instance.ChestItems;
            availableChests.Sort((chest1, chest2) => chest1.Recipe.SoftCurrency.CompareTo(chest2.Recipe.SoftCurrency));
        }
    }
}
