/*
 * Handles buying and equipping clothes from the arsenal window against the lobby server. A buy
 * click saves both currency balances, checks the soft price against them, shows the lock view and
 * sends one purchase request. The success callback sends analytics events, refreshes the clothes
 * and user info models and releases the lock; the failure callback logs the item, releases the
 * lock and shows a localized error. The saved balance fields are shared between the click and its
 * later callback: each spent event subtracts the balance read at success time from them. Equip
 * clicks send a request for the item's slot in the current loadout.
 */
using UnityEngine;
using System;
using Common;
using static Common.Lobby.Protocol.L2C;
using GameClient.Analytics;
using GameClient.Network;
using GameClient.UI.MainMenu.Views;
using GameClient.UI.MainMenu.Models.ArsenalWindow;
using Common.Debug;

namespace GameClient.UI.MainMenu.Controllers.Arsenal
{
    public class ClothesWindowController : IReferencingObject
    {
        /// <summary>
        /// Both fields are overwritten on every buy click, including a click that stops at the
        /// balance check, so they describe only the latest click.
        /// </summary>
        int hardCurrencySaved, softCurrencySaved;

        public void InitReferences()
        {
        }

        /// <summary>
        /// Buys clothes for soft currency; when the balance is short the bank opens on soft
        /// currency instead.
        /// </summary>
        public void OnClothesBuyClick(EquipItemInfo itemInfo, Action onSuccesfully)
        {
            // Saved balances are read again after the purchase to report how much was spent.
            hardCurrencySaved = MainMenuApplication.Instance.Model.UserInfoModel.HardCurrency;
            softCurrencySaved = MainMenuApplication.Instance.Model.UserInfoModel.SoftCurrency;

            // Compared against the saved value, which equals the current soft balance at this
            // point.
            if (softCurrencySaved < itemInfo.CraftRecipe.SoftCurrency)
            {
                // This path returns before the lock view is enabled, so there is nothing to
                // release and no request is sent.
                MainMenuApplication.Instance.View.BankView.Open(BankView.ProductCategory.SoftCurrency);
                return;
            }

            MainMenuApplication.Instance.View.LockView.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnClothesBuy"), 0.5f);
            // The lock view enabled just above is released by OnClothesBoughtSuccessful on success
            // and by OnOperationFailed on error.
            LobbyNet.instance.RequestPurchase(itemInfo.CraftRecipe.PriceId, (result) =>
            {
                OnClothesBoughtSuccessful(itemInfo);
                // The caller's callback runs only after the events, model refreshes and lock
                // release in OnClothesBoughtSuccessful.
                onSuccesfully?.Invoke();
            }, () => OnOperationFailed(itemInfo), amount: 1);
        }

        public void RefreshUserInfo()
        {
            // The clothes model is refreshed before the arsenal view, so the view reads the
            // updated data.
            MainMenuApplication.Instance.Model.ArsenalPanelModel.ClothesPanelModel.OnUserInfoRefresh();
            MainMenuApplication.Instance.View.ArsenalNewView.RefreshUserInfo();
        }

        public void OnEquipButtonClick(EquipItemPossession itemPossession)
        {
            // Looks up the localized display name of the item being equipped.
            var itemName = LocalizationManager.instance.GetLocalizedValue(itemPossession.Name);
            MainMenuApplication.Instance.View.LockView.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnEquipClick"), 0.5f);
            // Equips into the item's own slot within the current loadout.
            LobbyNet.instance.RequestEquip(itemPossession.PossessionId, LobbyNet.instance.CurrentProfile.CurrentLoadout.Id, itemPossession.Slot, () =>
            {
                OnEquipSuccess(itemPossession);
            });
        }

        void OnEquipSuccess(EquipItemPossession itemPossession)
        {

        }

        //Error method for clothes's purchase
        void OnOperationFailed(EquipItemInfo itemInfo = null)
        {
            // A null itemInfo only skips the logging; the lock is still released and the error
            // message is still shown.
            if (itemInfo != null)
            {
                UnityEngine.Debug.LogError($"Error! Try buy item {itemInfo.Name}, id = {itemInfo.Id}, priceId = {itemInfo.CraftRecipe.PriceId}");
                ClientMonitor.logger.Error(LogTag.CLIENT_UI, $"Error! Try buy item {itemInfo.Name}, id = {itemInfo.Id}, priceId = {itemInfo.CraftRecipe.PriceId}");
            }

            MainMenuApplication.Instance.View.LockView.Disable();
            var header = LocalizationManager.instance.GetLocalizedValue("ErrorMessageClothesBuyFailedHeader");
            var text = LocalizationManager.instance.GetLocalizedValue("ErrorMessageClothesBuyFailedText");
            MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage(header, text);
        }

        /// <summary>
        /// Spent-currency events must run before later purchases overwrite the saved balances.
        /// </summary>
        void OnClothesBoughtSuccessful(EquipItemInfo item)
        {
            SendClothesBuyEvent(item.Id);
            SendSpentHardCurrency(item.Id);
            SendSpentSoftCurrency(item.Id);
            MainMenuApplication.Instance.Model.ArsenalPanelModel.ClothesPanelModel.OnUserInfoRefresh();
            MainMenuApplication.Instance.Controller.UserInfoController.RefreshUserInfo();
            MainMenuApplication.Instance.View.LockView.Disable();
        }

        void SendSpentHardCurrency(ulong itemId)
        {
            // Zero or a negative difference sends no event, such as when only soft currency was
            // charged.
            int spent = hardCurrencySaved - MainMenuApplication.Instance.Model.UserInfoModel.HardCurrency;
            if (spent > 0)
            {
                var ev = new GameEvent("spentHardCurrency");
                // The amount is sent as a string here, unlike the integer amount used by the
                // arsenal purchase events.
                ev.AddParam("amount", spent.ToString());
                ev.AddParam("playerLevel", MainMenuApplication.Instance.Model.UserInfoModel.UserLevel.ToString());
                ev.AddParam("target", "Clothes buy, id = " + itemId.ToString());
                ClientAnalytics.instance.SendEvent(ev);
            }
        }

        void SendSpentSoftCurrency(ulong itemId)
        {
            // For example, a saved soft balance of 500 and a current balance of 380 give spent
            // 120, sent as "120"; a balance that did not drop sends nothing.
            int spent = softCurrencySaved - MainMenuApplication.Instance.Model.UserInfoModel.SoftCurrency;
            if (spent > 0)
            {
                var ev = new GameEvent("spentSoftCurrency");
                ev.AddParam("amount", spent.ToString());
                ev.AddParam("playerLevel", MainMenuApplication.Instance.Model.UserInfoModel.UserLevel.ToString());
                ev.AddParam("target", "clothes buy, id = " + itemId.ToString());
                ClientAnalytics.instance.SendEvent(ev);
            }
        }

        void SendClothesBuyEvent(ulong itemId)
        {
            // Unlike the spent events, this event is sent on every successful clothes purchase,
            // even when neither balance changed.
            var ev = new GameEvent("clothesBought");
            ev.AddParam("itemId", itemId.ToString());
            ev.AddParam("playerLevel", MainMenuApplication.Instance.Model.UserInfoModel.UserLevel.ToString());
            ClientAnalytics.instance.SendEvent(ev);
        }
    }
}
