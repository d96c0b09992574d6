/*
 * Builds price descriptions for bank products, with premium subscription bundles gathered lazily
 * from the lobby item tables. The scan walks the subscription-status table, keeps rows whose
 * status equals VIP_PRODUCT_ID, and reads each one's bundle name and duration. It then sorts their
 * price rows into a hard-currency price and an alternative-currency price. The list is sorted by
 * duration. The currency product lists are plain holders exposed as they are, and
 * GetItemPossessionAmount reads the player's stock of an item from the user possession table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ES;
using GameClient.Network;

namespace GameClient.UI.MainMenu.Models
{
    /// <summary>
    /// Immutable price line for a currency pack. The display name is localized from a key made of
    /// the mask plus the bundle id, so bundle 7 looks up "BankProductDescription7".
    /// </summary>
    public class CurrencyProductPriceInfo
    {
        private const string PRODUCTNAME_MASK = "BankProductDescription";

        public CurrencyProductPriceInfo()
        { }

        public CurrencyProductPriceInfo(int amount, decimal cost, ulong productBundleId, string bundleName, string localizedCurrencyName)
        {
            Amount = amount;
            Cost = cost;
            ProductId = productBundleId;
            ProductName = LocalizationManager.instance.GetLocalizedValue(PRODUCTNAME_MASK + productBundleId);
            BundleName = bundleName;
            LocalizedCurrencyName = localizedCurrencyName;
        }

        public string LocalizedCurrencyName { get; private set; }

        public string BundleName { get; private set; }

        public string ProductName { get; private set; }

        public int Amount { get; private set; }

        public decimal Cost { get; private set; }

        public ulong ProductId { get; private set; }
    }

    public class PremiumProductPriceInfo
    {
        private string bundleNameVal;
        /// <summary>
        /// Setting the name also refreshes ProductName from the key value + "_description", so the
        /// two stay in step. ProductName has no other setter.
        /// </summary>
        public string BundleName
        {
            set
            {
                bundleNameVal = value;
                ProductName = LocalizationManager.instance.GetLocalizedValue(value + "_description");
            }
            get{ return bundleNameVal; }
        }

        public string ProductName { get; private set; }
        public TimeSpan Duration { get; set; }
        public int HardCurrencyCost { get; set; }
        public ulong AlternativeCurrencyId { get; set; }
        public ulong HardCurrencyPriceId { get; set; }
        public ulong AlternativeCurrencyPriceId { get; set; }
    }

    public class BankPanelModel
    {
        /// <summary>
        /// Compared against a subscription-status row's status field, not against a bundle id.
        /// </summary>
        private const int VIP_PRODUCT_ID = 2;
        private List<CurrencyProductPriceInfo> hardCurrencyProductInfo = new List<CurrencyProductPriceInfo>();
        private List<CurrencyProductPriceInfo> softCurrencyProductInfo = new List<CurrencyProductPriceInfo>();
        private readonly List<PremiumProductPriceInfo> premiumProductPriceInfo = new List<PremiumProductPriceInfo>();

        public BankPanelModel()
        { }

        public List<CurrencyProductPriceInfo> HardCurrencyProductsInfo
        {
            get { return hardCurrencyProductInfo; }
        }

        public List<CurrencyProductPriceInfo> SoftCurrencyProductsInfo
        {
            get { return softCurrencyProductInfo; }
        }

        /// <summary>
        /// Filled on the first read. If no VIP bundles exist the list stays empty, so every read
        /// scans the tables again.
        /// </summary>
        public List<PremiumProductPriceInfo> PremiumProductPriceInfo
        {
            get
            {
                if (premiumProductPriceInfo.Count == 0)
                {
                    FillPremiumProductPriceInfo();
                }
                return premiumProductPriceInfo;
            }
        }

        /// <summary>
        /// Takes the first possession row whose item matches and returns that row's amount.
        /// </summary>
        public int GetItemPossessionAmount(ulong itemId)
        {
            Possession possession;
            ulong possessionIndex =
                LobbyNet.instance.Users.possession.First(pos => pos.item == itemId);
            LobbyNet.instance.Users.possession.TryGetCopy(possessionIndex, out possession);
            return possession.amount;
        }

        private void FillPremiumProductPriceInfo()
        {
            // Each subscription-status id is also used as the key into the bundle table and for
            // the price lookup, so these tables share their keys.
            foreach (var bundleId in LobbyNet.instance.Items.bundleSubscriptionStatusContent.ids)
            {
                BundleSubscriptionStatusContent subscriptionContent;
                LobbyNet.instance.Items.bundleSubscriptionStatusContent.TryGetCopy(bundleId, out subscriptionContent);
                if (subscriptionContent.status == VIP_PRODUCT_ID)
                {
                    Bundle bundleContent;
                    LobbyNet.instance.Items.bundle.TryGetCopy(bundleId, out bundleContent);
                    PremiumProductPriceInfo premiumProductPriceInf = new PremiumProductPriceInfo();
                    // The duration is in seconds and TimeSpan normalizes it: 86400 gives one day,
                    // 90 gives 1 min 30 s.
                    premiumProductPriceInf.Duration = new TimeSpan(0, 0, subscriptionContent.duration);
                    premiumProductPriceInf.BundleName = bundleContent.name;
                    var priceContent = ItemsManager.Instance.GetPriceContentByBundleId(bundleId);
                    // A hard-currency row fills the hard fields. Every other currency overwrites
                    // the alternative fields, so with two non-hard price rows the later one wins.
                    foreach (var cont in priceContent)
                    {
                        if (cont.currency == ItemsManager.Instance.HardCurrencyId)
                        {
                            premiumProductPriceInf.HardCurrencyCost = cont.amount;
                            premiumProductPriceInf.HardCurrencyPriceId = cont.price;
                        }
                        else
                        {
                            premiumProductPriceInf.AlternativeCurrencyId = cont.currency;
                            premiumProductPriceInf.AlternativeCurrencyPriceId = cont.price;
                        }
                    }

                    // A price id of zero is taken to mean that no matching price row was seen,
                    // since that is the field's default.
                    if (premiumProductPriceInf.HardCurrencyPriceId == 0)
                    {
                        ClientMonitor.logger.Warning(Common.Debug.LogTag.BusinessLogic,
                            "Premium bundle " + premiumProductPriceInf.BundleName
                                             + "doesn't have price with hardCurrency in priceContent");
                    }

                    if (premiumProductPriceInf.AlternativeCurrencyPriceId == 0)
                    {
                        ClientMonitor.logger.Warning(Common.Debug.LogTag.BusinessLogic,
                            "Premium bundle " + premiumProductPriceInf.BundleName
                                             + "doesn't have price with premiumItem in priceContent");
                    }
                    premiumProductPriceInfo.Add(premiumProductPriceInf);
                }
            }

            // Ascending by duration, so the shortest subscription comes first.
            premiumProductPriceInfo.Sort(
                (product1, product2) => product1.Duration.CompareTo(product2.Duration)
                );
        }
    }
}
