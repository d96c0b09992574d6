/*
 * Sells in-game currency packs through Unity IAP and buys premium time with in-game currency
 * through the lobby server. The constructor registers every product found by a prepared item query
 * as a consumable and starts store initialization. OnInitialized then stores the controller and
 * extension provider, which IsInitialized checks, and fills the bank model's soft and hard
 * currency price lists. A store purchase reaches ProcessPurchase, which sends the receipt to the
 * server, reloads the profile and only then confirms the transaction. InitReferences must run
 * before RefreshUserInfo, because RefreshUserInfo uses the cached view and model.
 */
using GameClient.Analytics;
using GameClient.Network;
using GameClient.UI.MainMenu.Models;
using GameClient.UI.MainMenu.Views;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;

namespace GameClient.UI.MainMenu.Controllers
{
    public class BankController : IReferencingObject, IStoreListener
    {		
		private BankView view;
		private BankPanelModel model;
		/// <summary>
		/// Balances captured just before a currency purchase; SendHardCurrencyReceived and
		/// SendSoftCurrencyReceived subtract them from the refreshed balances to report how much
		/// was received.
		/// </summary>
		private int lastSavedHardCurrencyAmount, lastSavedSoftCurrencyAmount;

		private IStoreController m_StoreController;          // The Unity Purchasing system.
		private IExtensionProvider m_StoreExtensionProvider; // The store-specific Purchasing subsystems.

		/// <summary>
		/// Both delegates are built in the constructor, so they share the builder and the prepared
		/// query captured there.
		/// </summary>
		private Action InitializeProducts;
		private Action<List<CurrencyProductPriceInfo>, List<CurrencyProductPriceInfo>> FillProductInfo;

		public BankController()
        {
			var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());

			// Prepared once and reused by both lambdas below; each run visits the ProductGoogle
			// entries of LobbyNet.instance.Items, and each entry's id serves as the store product
			// id.
			var productQuery = new ES.Query().Join<Common.ItemTables>().Components<Common.ProductGoogle>(ts => ts.productGoogle).Prepare(Singleton.Instance.QueryExecutor);

			InitializeProducts = () =>
			{
				productQuery.Exec(null, LobbyNet.instance.Items, (Common.Game.GameState gs, ulong productId, ref Common.ProductGoogle product) =>
				{
					// The numeric id turned into a string is the store product id; BuyProduct and
					// FillProductInfo look products up by the same string.
					builder.AddProduct(productId.ToString(), ProductType.Consumable);
				});

				// Asynchronous: the store later calls OnInitialized or OnInitializeFailed on this
				// object.
				UnityPurchasing.Initialize(this, builder);
			};

			FillProductInfo = (softCurrencyInfo, hardCurrencyInfo) =>
			{
				// Lists are cleared first, so before the store is initialized callers get empty
				// lists rather than stale entries.
				softCurrencyInfo.Clear();
				hardCurrencyInfo.Clear();

				if (!IsInitialized())
				{
					return;
				}

				productQuery.Exec(null, LobbyNet.instance.Items, (Common.Game.GameState gs, ulong productBundleId, ref Common.ProductGoogle product) =>
				{
					var storeProduct = m_StoreController.products.WithID(productBundleId.ToString());
					var bundleContents = ItemsManager.Instance.GetBundleContentByBundleId(productBundleId);
					
					if (bundleContents.Count == 1) //assume if bundle contains 1 item - it's currency product
					{
						var metadata = m_StoreController.products.WithID(productBundleId.ToString()).metadata;
						var name = ItemsManager.Instance.GetBundleNameById(bundleContents[0].bundle);

						// An item that is neither hard nor soft currency is skipped without a
						// warning.
						if (bundleContents[0].item == ItemsManager.Instance.HardCurrencyId)
						{
							hardCurrencyInfo.Add(new CurrencyProductPriceInfo(bundleContents[0].amount, metadata.localizedPrice, productBundleId, name, metadata.isoCurrencyCode));
						}
						else if (bundleContents[0].item == ItemsManager.Instance.SoftCurrencyId)
						{
							softCurrencyInfo.Add(new CurrencyProductPriceInfo(bundleContents[0].amount, metadata.localizedPrice, productBundleId, name, metadata.isoCurrencyCode));
						}
					} else
					{
						Debug.LogWarning(string.Format("Currency bundle cuntent contains not 1 item!, productGoogle = '{0}'", productBundleId));
					}
				});

				// Sorted ascending by Cost, e.g. costs 500, 100, 250 become 100, 250, 500.
				softCurrencyInfo.Sort((product1, product2) => { return product1.Cost.CompareTo(product2.Cost); });
				hardCurrencyInfo.Sort((product1, product2) => { return product1.Cost.CompareTo(product2.Cost); });
			};

			// Runs at construction, so products come from whatever LobbyNet.instance.Items holds
			// at that moment; if it has no matching entries, nothing is registered.
			InitializeProducts();
		}
		
		public void InitReferences()
        {
			view = MainMenuApplication.Instance.View.BankView;
			model = MainMenuApplication.Instance.Model.BankPanelModel;

		}

		public void OnCurrencyBuyButtonClick(ulong productId)
        {
			ClientMonitor.logger.Trace(Common.Debug.LogTag.PURCHASE, "Call JS VkOrder(), productId =" + productId);

			// Snapshot taken before the purchase. Example: hard currency of 100 now and 600 after
			// the profile refresh gives an event amount of 500.
			lastSavedHardCurrencyAmount = MainMenuApplication.Instance.Model.UserInfoModel.HardCurrency;
			lastSavedSoftCurrencyAmount = MainMenuApplication.Instance.Model.UserInfoModel.SoftCurrency;

			BuyProduct(productId.ToString());
		}
		
		/// <summary>
		/// Three outcomes. If the player owns any of the alternative currency, premium is bought
		/// with its price id behind a lock window. Otherwise, if hard currency is too low, the bank
		/// opens on the hard currency tab. Otherwise premium is bought with hard currency. Either
		/// purchase ends in OnPremiumActivated.
		/// </summary>
		public void OnPremiumActivateClick(PremiumProductPriceInfo productInfo)
        {
			var bankModel = MainMenuApplication.Instance.Model.BankPanelModel;
			var userModel = MainMenuApplication.Instance.Model.UserInfoModel;
			var lockWindow = MainMenuApplication.Instance.View.LockView;
			var bankView = MainMenuApplication.Instance.View.BankView;

			if (bankModel.GetItemPossessionAmount(productInfo.AlternativeCurrencyId) != 0)
			{
				lockWindow.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageGeneral"), 1.0f);
				
				RequestPurchaisePremium(productInfo.AlternativeCurrencyPriceId,
					() => OnPremiumActivated(productInfo, true),
					() => OnPremiumActivated(productInfo, false)
				);
			} 
			else if (userModel.HardCurrency < productInfo.HardCurrencyCost)
			{
				bankView.Open(BankView.ProductCategory.HardCurrency);
			} 
			else
            {
				RequestPurchaisePremium(productInfo.HardCurrencyPriceId,
					() => OnPremiumActivated(productInfo, true),
					() => OnPremiumActivated(productInfo, false)
				);

			}
		}

		/// <summary>
		/// On success it shows the confirmation, updates the premium timer and refreshes user info.
		/// On failure the failure message appears only after a profile request completes.
		/// </summary>
		private void OnPremiumActivated(PremiumProductPriceInfo productInfo, bool succesfully)
		{
			var bankView = MainMenuApplication.Instance.View.BankView;

			if (succesfully)
			{
                bankView.ShowPremiumActivated(productInfo);

                MainMenuApplication.Instance.View.PremiumPanelView.SetState(MainMenuApplication.Instance.Model.PremiumPanelModel.GetPremiumTimeLeft());
                MainMenuApplication.Instance.Controller.UserInfoController.RefreshUserInfo();
            }
			else
			{
                LobbyNet.instance.RequestProfile(() =>
				{
                    bankView.ShowPremiumActivationFailed(productInfo.AlternativeCurrencyPriceId);
                });
			}
		}

		/// <summary>
		/// The purchase result is ignored; only success or failure is passed on to the callbacks.
		/// </summary>
		private void RequestPurchaisePremium(ulong priceId, Action onSuccess, Action onFailed)
        {
			var bankView = MainMenuApplication.Instance.View.BankView;
			LobbyNet.instance.RequestPurchase(priceId,
				(bundleResult) =>
				{
					onSuccess();
				},
				onFailed,
				(byte)1);
		}

		public void RefreshUserInfo()
		{
			// Rebuilds the price lists in the model before the view redraws; model is set in
			// InitReferences, so that must have run first.
			FillProductInfo(model.SoftCurrencyProductsInfo, model.HardCurrencyProductsInfo);
            view.OnUserInfoRefresh();
		}

        private void OnProfileRequested()
        {
            MainMenuApplication.Instance.Controller.UserInfoController.RefreshUserInfo();
			// Deltas are computed only now, after the user info refresh, against the snapshot from
			// OnCurrencyBuyButtonClick.
			SendHardCurrencyReceived();
			SendSoftCurrencyReceived();
		}
		
        /// <summary>
        /// Reloads the profile, then refreshes user info and sends the currency-received events.
        /// </summary>
        public void OnPurchaseSuccess()
        {
            LobbyNet.instance.RequestProfile(() =>
            {
                OnProfileRequested();
            });
        }

		public void OnPurchaseFail()
        {
			MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage("ОШИБКА!", "Покупка не удалась");
		}

		//----------------------------- Unity IAP ----------------------------------
		//--------------------------------------------------------------------------

		private bool IsInitialized()
		{
			// Both fields are set together only in OnInitialized, so this stays false until store
			// initialization succeeds.
			return m_StoreController != null && m_StoreExtensionProvider != null;
		}

		public void BuyProduct(string productId)
		{
			// A loaded profile is needed because its user id is passed to InitiatePurchase as the
			// payload string.
			if (IsInitialized() && LobbyNet.instance.CurrentProfile != null)
			{
				var product = m_StoreController.products.WithID(productId);

				if (product != null && product.availableToPurchase)
				{
					m_StoreController.InitiatePurchase(product, LobbyNet.instance.CurrentProfile.UserId.ToString());
				}
				else
				{
					Debug.Log("BuyProductID: FAIL. Not purchasing product, either is not found or is not available for purchase");
				}
			}
			else
			{
				Debug.Log("BuyProductID FAIL. Not initialized.");
			}
		}

		public void RestorePurchases()
		{
			if (!IsInitialized())
			{
				Debug.Log("RestorePurchases FAIL. Not initialized.");
				return;
			}

			// Restoring is attempted only on Apple platforms; the callback only logs the result.
			if (Application.platform == RuntimePlatform.IPhonePlayer ||
				Application.platform == RuntimePlatform.OSXPlayer)
			{
				Debug.Log("RestorePurchases started ...");

				var apple = m_StoreExtensionProvider.GetExtension<IAppleExtensions>();
				apple.RestoreTransactions((result) =>
				{
					Debug.Log("RestorePurchases continuing: " + result + ". If no further messages, no purchases available to restore.");
				});
			}
			else
			{
				Debug.Log("RestorePurchases FAIL. Not supported on this platform. Current = " + Application.platform);
			}
		}

		public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
		{
			var bankModel = MainMenuApplication.Instance.Model.BankPanelModel;

			m_StoreController = controller;
			m_StoreExtensionProvider = extensions;
			// Fills the lists held by the bank model directly; the view is not notified here.
			FillProductInfo(bankModel.SoftCurrencyProductsInfo, bankModel.HardCurrencyProductsInfo);
		}

		public void OnInitializeFailed(InitializationFailureReason error)
		{
			Debug.Log("OnInitializeFailed InitializationFailureReason:" + error);
		}

		public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args)
		{
			// The receipt goes to the server first. The transaction is confirmed only after the
			// server call succeeds and the profile has reloaded.
			LobbyNet.instance.BuyProductGoogle(args.purchasedProduct.receipt, () =>
			{
				LobbyNet.instance.RequestProfile(() =>
				{
					MainMenuApplication.Instance.View.LockView.Disable();
					MainMenuApplication.Instance.Controller.RefreshUserInfo();
					m_StoreController.ConfirmPendingPurchase(args.purchasedProduct);
				});
			});

			// Pending keeps the transaction open in Unity IAP until ConfirmPendingPurchase, so an
			// unconfirmed purchase is delivered again on a later initialization.
			return PurchaseProcessingResult.Pending;
		}
		
		public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
		{
			// Clears the lock window so the UI does not stay blocked after a failed purchase.
			MainMenuApplication.Instance.View.LockView.Disable();
			Debug.Log(string.Format("OnPurchaseFailed: FAIL. Product: '{0}', PurchaseFailureReason: {1}", product.definition.storeSpecificId, failureReason));
		}
		
		private void SendHardCurrencyReceived()
        {
			// Only a positive delta is reported; no change or a drop sends nothing.
			var amount = MainMenuApplication.Instance.Model.UserInfoModel.HardCurrency - lastSavedHardCurrencyAmount;
			if (amount > 0)
			{
				GameEvent familyAndFriendsGiftsSendEvent = new GameEvent("hardCurrencyReceived");
				familyAndFriendsGiftsSendEvent.AddParam("level", MainMenuApplication.Instance.Model.UserInfoModel.UserLevel.ToString());
				familyAndFriendsGiftsSendEvent.AddParam("amount", amount.ToString());
				familyAndFriendsGiftsSendEvent.AddParam("source", "bank");
				ClientAnalytics.instance.SendEvent(familyAndFriendsGiftsSendEvent);
			}
		}

		private void SendSoftCurrencyReceived()
		{
			// Same delta rule as for hard currency, sent as softCurrencyReceived.
			var amount = MainMenuApplication.Instance.Model.UserInfoModel.SoftCurrency - lastSavedSoftCurrencyAmount;
			if (amount > 0)
			{
				GameEvent familyAndFriendsGiftsSendEvent = new GameEvent("softCurrencyReceived");
				familyAndFriendsGiftsSendEvent.AddParam("level", MainMenuApplication.Instance.Model.UserInfoModel.UserLevel.ToString());
				familyAndFriendsGiftsSendEvent.AddParam("amount", amount.ToString());
				familyAndFriendsGiftsSendEvent.AddParam("source", "bank");
				ClientAnalytics.instance.SendEvent(familyAndFriendsGiftsSendEvent);
			}
		}		
	}
}
