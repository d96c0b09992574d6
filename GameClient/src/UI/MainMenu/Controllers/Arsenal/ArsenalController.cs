/*
 * Drives the arsenal screen's item actions: repair, purchase, upgrade, equip and lease each lock
 * the view, send a request through LobbyNet and, in the callback, unlock the view, refresh models
 * and views and report analytics. It owns four sub-controllers and forwards initialization and
 * user info refreshes to some of them. Purchases and upgrades first save hard and soft currency
 * into shared fields, which the spending events later compare with the current balance, so that
 * snapshot must be taken before the request is sent. After a successful upgrade it may chain
 * automatic arsenal group purchases through TryOpenArsenalGroup.
 */
using UnityEngine;
using static Common.Lobby.Protocol.L2C;
using System;
using Common;
using GameClient.Analytics;
using GameClient.Network;
using Common.Debug;

namespace GameClient.UI.MainMenu.Controllers.Arsenal
{
    public class ArsenalController : IReferencingObject
    {
        /// <summary>
        /// Sub-controllers are created together with this controller and exposed as public fields.
        /// </summary>
        public ClothesWindowController ClothesWindowController = new ClothesWindowController();
        public UpgradePanelController UpgradePanelController = new UpgradePanelController();
        public LeaseItemsController LeaseItemsController = new LeaseItemsController();
        public ConsumableItemsController ConsumableItemsController = new ConsumableItemsController();

        /// <summary>
        /// Balances saved just before a purchase or upgrade request; SendSpentHardCurrency and
        /// SendSpentSoftCurrency subtract the current balance from them, so each new request
        /// overwrites the previous snapshot.
        /// </summary>
        private int hardCurrencySaved, softCurrencySaved;
        //----------------
        //-Public Methods-
        //----------------
        public void InitReferences()
        {
            // Only the clothes window and upgrade panel controllers take part in reference
            // initialization.
            ClothesWindowController.InitReferences();
            UpgradePanelController.InitReferences();
        }

        public void RefreshUserInfo()
        {
            // Only the clothes window and consumables are refreshed here; lease items and the
            // upgrade panel are not.
            ClothesWindowController.RefreshUserInfo();
            ConsumableItemsController.RefreshUserInfo();
        }

        /// <summary>
        /// Repairs a possessed item; on success the profile is fetched again before the views
        /// refresh, while on failure a localized error message is shown.
        /// </summary>
        public void RequestRepair(EquipItemPossession possession)
        {
            MainMenuApplication.Instance.View.LockView.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnRepairClick"), 0.5f);
            LobbyNet.instance.RequestRepairPossession(possession.PossessionId, (isSuccess) =>
            {
                // The lock is released on both outcomes, before the profile request starts.
                MainMenuApplication.Instance.View.LockView.Disable();

                if (isSuccess)
                {
                    LobbyNet.instance.RequestProfile(() =>
                    {
                        // The possession is looked up again by Id in the newly fetched profile, so
                        // the views get that entry rather than the object passed in.
                        possession = LobbyNet.instance.CurrentProfile.EquipItemPossessions.Find((item) => item.Id == possession.Id);
                        MainMenuApplication.Instance.View.ArsenalNewView.RefreshUserInfo(possession);
                        MainMenuApplication.Instance.View.EquipmentPreviewView.RefreshUserInfo(possession);
                        MainMenuApplication.Instance.Controller.UserInfoController.RefreshUserInfo();
                    });
                    // Returning here keeps the failure message below from showing after a
                    // successful repair.
                    return;
                }

                var header = LocalizationManager.instance.GetLocalizedValue("ErrorMessageRepairFailedHeader");
                var text = LocalizationManager.instance.GetLocalizedValue("ErrorMessageRepairFailedText");
                MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage(header, text);
            });
        }

        /// <summary>
        /// Buys an item through its craft recipe's price. Success goes through OnItemPurchaised for
        /// spending events and refreshes, then refreshes the preview with the matching possession
        /// and logs an ItemBought event; failure goes to OnError.
        /// </summary>
        public void RequestPurchaise(EquipItemInfo item)
        {
            // Snapshot taken before the request so the spending events can measure the difference
            // afterward; e.g. 500 hard currency before and 350 after reports 150 spent.
            hardCurrencySaved = MainMenuApplication.Instance.Model.UserInfoModel.HardCurrency;
            softCurrencySaved = MainMenuApplication.Instance.Model.UserInfoModel.SoftCurrency;
            MainMenuApplication.Instance.View.LockView.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnUpgradeClick"));
            LobbyNet.instance.RequestPurchase(item.CraftRecipe.PriceId, onSuccess, OnError, amount: 1);

            void onSuccess(BuyBundleResult result)
            {
                OnItemPurchaised(item);
                // The new possession is matched by the item's Id in the profile LobbyNet holds
                // when the callback runs.
                var itemPossession = LobbyNet.instance.CurrentProfile.EquipItemPossessions.Find((it) => it.Id == item.Id);
                MainMenuApplication.Instance.View.EquipmentPreviewView.RefreshUserInfo(itemPossession);
                SendItemBuyEvent(item.Id);
            }
        }

        /// <summary>
        /// Upgrades an item by one level; an item at max level is rejected with a warning and no
        /// request is sent.
        /// </summary>
        public void RequestUpgrade(EquipItemPossession item)
        {
            if (item.IsMaxLevel)
            {
                ClientMonitor.logger.Warning(LogTag.CLIENT_UI, $"Item {item.Name} + has max level, so the upgrade can not be done");
                return;
            }

            hardCurrencySaved = MainMenuApplication.Instance.Model.UserInfoModel.HardCurrency;
            softCurrencySaved = MainMenuApplication.Instance.Model.UserInfoModel.SoftCurrency;
            MainMenuApplication.Instance.View.LockView.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnUpgradeClick"));
            // The recipe for the next level is chosen by index: an item at level 2 pays the price
            // of UpgradeRecipes[3].
            LobbyNet.instance.RequestPurchase(item.UpgradeRecipes[item.Level + 1].PriceId, onSuccess, OnError, amount: 1);

            void onSuccess(BuyBundleResult result)
            {
                OnItemPurchaised(item);
                // After the upgrade, the player's upgrade points may be enough to buy the next
                // arsenal group; that purchase runs on its own callbacks.
                TryOpenArsenalGroup();
                // The level reported is item.Level + 1, read from the possession object when the
                // callback runs.
                SendItemUpgradeEvent(item.Id, item.Level + 1);
            }
        }

        /// <summary>
        /// Equips a possession into its own slot of the current loadout; a null item only logs a
        /// warning. The lock is released in OnItemEquipSuccessful.
        /// </summary>
        public void RequestEquip(EquipItemPossession item)
        {
            if (item == null)
            {
                ClientMonitor.logger.Warning(LogTag.CLIENT_UI, "Item == null, it can not be equipped");
                return;
            }

            MainMenuApplication.Instance.View.LockView.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnEquipClick"), 0.5f);
            LobbyNet.instance.RequestEquip(item.PossessionId, LobbyNet.instance.CurrentProfile.CurrentLoadout.Id, item.Slot, () =>
            {
                OnItemEquipSuccessful(item);
            });
        }

        /// <summary>
        /// Buys a lease recipe, finds the resulting possession and equips it through RequestEquip,
        /// then calls onItemBought; a failed purchase shows a fixed error text and releases the
        /// lock.
        /// </summary>
        public void RequestLease(LeaseRecipe recipe, System.Action onItemBought)
        {
            MainMenuApplication.Instance.View.LockView.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnLevelUp"), 1);
            LobbyNet.instance.RequestPurchase(recipe.PriceId, (result) =>
            {
                var model = MainMenuApplication.Instance.Model.ArsenalPanelModel.LeaseItemsListModel;
                model.RefreshUserInfo();
                // The first entry of result.ItemAmount is taken as the leased item and looked up
                // among possessed lease items, which is why the model refresh must run first.
                var item = model.FindItemInPossessed(result.ItemAmount[0].item);
                MainMenuApplication.Instance.View.LockView.Disable();
                MainMenuApplication.Instance.Controller.UserInfoController.RefreshUserInfo();
                // RequestEquip enables its own lock again after the one above was disabled.
                RequestEquip(item.Possession);
                onItemBought?.Invoke();
            }
            , () =>
            {
                MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage("Error!", "RequiestPurchaise failed...");
                MainMenuApplication.Instance.View.LockView.Disable();
            }, amount: 1);
        }
        //-----------------
        //-Private Methods-
        //-----------------
        bool TryOpenArsenalGroup()
        {
            var userInfoModel = MainMenuApplication.Instance.Model.UserInfoModel;
            var weaponListModel = MainMenuApplication.Instance.Model.ArsenalPanelModel.WeaponsListModel;
            var group = LobbyNet.instance.CurrentProfile.ArsenalGroup;
            var priceId = weaponListModel.GroupOpenPriceId;
            var pointsRequiement = weaponListModel.UpgradePointsRequirement;

            // A group is bought automatically only when a requirement exists and the player's
            // upgrade points reach it; e.g. 120 points against a requirement of 100 sends the
            // purchase and returns true, while a requirement of 0 returns false without a request.
            if (pointsRequiement != 0 && userInfoModel.UpgradePoints >= pointsRequiement)
            {
                MainMenuApplication.Instance.View.LockView.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnGroupBuyAuto"), 0.5f);
                LobbyNet.instance.RequestPurchase(priceId, onSuccess, onError, amount: 1);
                return true;
            }

            return false;

            void onSuccess(BuyBundleResult result)
            {
                // Success calls TryOpenArsenalGroup again, so groups keep being bought while the
                // requirement and points read at that time still qualify; only when no further
                // purchase starts are the lock released and the user info and arsenal view
                // refreshed.
                if (!TryOpenArsenalGroup())
                {
                    MainMenuApplication.Instance.View.LockView.Disable();
                    MainMenuApplication.Instance.Model.UserInfoModel.RefreshUserInfo();
                    MainMenuApplication.Instance.View.ArsenalNewView.RefreshUserInfo();
                }
            }


            // The lock view is disabled on this path and the failure is logged.
            void onError()
            {
                MainMenuApplication.Instance.View.LockView.Disable();
                ClientMonitor.logger.Error(LogTag.CLIENT_UI, $"Arsenal group unlock failed");
            }

        }

        /// <summary>
        /// Shared success step for purchase and upgrade: spending events are sent before
        /// UserInfoController.RefreshUserInfo, comparing the snapshots with the balance the model
        /// holds at that moment, then the lock is released and the views refreshed.
        /// </summary>
        void OnItemPurchaised(EquipItemInfo item)
        {
            SendSpentHardCurrency(item.Id);
            SendSpentSoftCurrency(item.Id);
            MainMenuApplication.Instance.View.LockView.Disable();
            MainMenuApplication.Instance.Controller.UserInfoController.RefreshUserInfo();
            MainMenuApplication.Instance.View.ArsenalNewView.RefreshUserInfo(item);
        }

        /// <summary>
        /// Failure callback shared by RequestPurchaise and RequestUpgrade; it releases the lock and
        /// shows the localized equip/upgrade failure message.
        /// </summary>
        void OnError()
        {
            MainMenuApplication.Instance.View.LockView.Disable();
            var header = LocalizationManager.instance.GetLocalizedValue("ErrorMessageEquipUpgradeFailedHeader");
            var text = LocalizationManager.instance.GetLocalizedValue("ErrorMessageEquipUpgradeFailedText");
            MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage(header, text);
        }

        /// <summary>
        /// Releases the lock, then updates the arsenal view and puts the possession into its slot
        /// on the 3D player model.
        /// </summary>
        void OnItemEquipSuccessful(EquipItemPossession itemPossession)
        {
            MainMenuApplication.Instance.View.LockView.Disable();
            MainMenuApplication.Instance.View.ArsenalNewView.RefreshUserInfo(itemPossession);
            MainMenuApplication.Instance.View.PlayerModel3DView.SetItemToSlot(itemPossession);
        }

        private void SendSpentSoftCurrency(ulong itemId)
        {
            // Only a decrease is reported; an unchanged or higher balance gives spent of zero or
            // less and no event is sent.
            int spent = softCurrencySaved - MainMenuApplication.Instance.Model.UserInfoModel.SoftCurrency;
            if (spent > 0)
            {
                var ev = new GameEvent("SpentSoftCurrency");
                ev.AddParam("amount", spent);
                ev.AddParam("playerLevel", MainMenuApplication.Instance.Model.UserInfoModel.UserLevel.ToString());
                ev.AddParam("target", "weapon buy, id = " + itemId);
                ClientAnalytics.instance.SendEvent(ev);
            }
        }
        private void SendSpentHardCurrency(ulong itemId)
        {
            // Same rule as the soft currency event: e.g. 30 saved and 30 now gives 0, so nothing
            // is sent.
            int spent = hardCurrencySaved - MainMenuApplication.Instance.Model.UserInfoModel.HardCurrency;
            if (spent > 0)
            {
                var ev = new GameEvent("spentHardCurrency");
                ev.AddParam("amount", spent);
                ev.AddParam("playerLevel", MainMenuApplication.Instance.Model.UserInfoModel.UserLevel.ToString());
                ev.AddParam("target", "Item bought, id = " + itemId);
                ClientAnalytics.instance.SendEvent(ev);
            }
        }

        void SendItemBuyEvent(ulong itemId)
        {
            var ev = new GameEvent("ItemBought");
            ev.AddParam("itemId", itemId.ToString());
            ev.AddParam("playerLevel", MainMenuApplication.Instance.Model.UserInfoModel.UserLevel.ToString());
            ClientAnalytics.instance.SendEvent(ev);
        }

        void SendItemUpgradeEvent(ulong itemId, int level)
        {
            var ev = new GameEvent("ItemUpgrade");
            ev.AddParam("itemId", itemId.ToString());
            ev.AddParam("playerLevel", MainMenuApplication.Instance.Model.UserInfoModel.UserLevel.ToString());
            ev.AddParam("itemLevel", level.ToString());
            ClientAnalytics.instance.SendEvent(ev);
        }
    }
}
