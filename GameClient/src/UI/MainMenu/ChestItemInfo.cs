/*
 * Describes a chest (an equipment bundle) in the menu. The constructor gets the chest's possible
 * contents and its price entries from ItemsManager by bundle id, then turns the price entries into
 * one Recipe. It logs an error when no nonzero price is found. Chests compare by Id, which the
 * base constructor always sets to 0.
 */
using System;
using System.Collections.Generic;
using GameClient.Resources;
using GameClient.UI.MainMenu;
using Common;

namespace GameClient.UI.MainMenu
{
    public class ChestItemInfo : BaseItemInfo, IComparable<ChestItemInfo>, IChestItemInfo
	{
        public List<RandomItemPossession> InsideContent { get; private set; }
        public Recipe Recipe { get; private set; }

        public ChestItemInfo(ulong bundleId, string name) : base(0, name, EquipmentSlot.None, ResourceType.EquipmentBundle, ItemCategory.Chest)
        {
            // get item list for this chest
            InsideContent = ItemsManager.Instance.GetChestInsideContentByBundleId(bundleId);
            // get recipe list for this chest
            List<PriceContent> priceContents = ItemsManager.Instance.GetPriceContentByBundleId(bundleId);
            // construct list of currency prices
            int hardCurrencyAmount = 0;
            int softCurrencyAmount = 0;
            ulong price = 0;
            // An entry sets the hard or soft currency amount when its currency matches that id.
            // Price is read from every entry, so the last entry in the list decides it. With an
            // empty list, price stays 0 and no Recipe is built.
            foreach (var content in priceContents)
            {
                if (content.currency == ItemsManager.Instance.HardCurrencyId)
                {
                    hardCurrencyAmount = content.amount;
                }
                else
                if (content.currency == ItemsManager.Instance.SoftCurrencyId)
                {
                    softCurrencyAmount = content.amount;
                }
                price = content.price;
            }
            if (price != 0)
            {
                Recipe = new Recipe(null, 0, price, hardCurrencyAmount, softCurrencyAmount);
            }
            else
            {
                ClientMonitor.logger.Error(Common.Debug.LogTag.UTILITIES, "Chest doesn't have recipe! name: " + name + ", bundleId " + bundleId);
            }

        }
		public int CompareTo (ChestItemInfo itemInfo)
		{
			return this.Id.CompareTo (itemInfo.Id);
		}

	}
}
