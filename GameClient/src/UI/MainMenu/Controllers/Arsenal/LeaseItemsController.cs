/*
 * Buys lease recipes and equips the result: the player's hard currency is checked against the
 * recipe price first, and a shortfall opens the bank instead of sending a request. After a
 * successful purchase the lease list model is refreshed, the first resulting item is found among
 * possessions and equipped through ArsenalController.
 */
using Common;
using static Common.Lobby.Protocol.L2C;
using GameClient.Analytics;
using GameClient.Network;
using GameClient.UI.MainMenu.Models.ArsenalWindow;
using GameClient.UI.MainMenu.Views;
using System;

namespace GameClient.UI.MainMenu.Controllers.Arsenal
{
    public sealed partial class LeaseItemsController
    {
        public void OnBuyButtonClick(LeaseRecipe recipe, Action onSuccessfully)
        {
            // E.g. 40 hard currency against a recipe costing 50 opens the hard currency bank page
            // and returns.
            if (MainMenuApplication.Instance.Model.UserInfoModel.HardCurrency < recipe.CurrencyAmount)
            {
                MainMenuApplication.Instance.View.BankView.Open(BankView.ProductCategory.HardCurrency);
                return;
            }

            MainMenuApplication.Instance.View.LockView.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnLevelUp"), 1);
            LobbyNet.instance.RequestPurchase(recipe.PriceId, (result) =>
            {
                var model = MainMenuApplication.Instance.Model.ArsenalPanelModel.LeaseItemsListModel;
                model.RefreshUserInfo();
                var item = model.FindItemInPossessed(result.ItemAmount[0].item);
                MainMenuApplication.Instance.View.LockView.Disable();
                MainMenuApplication.Instance.Controller.UserInfoController.RefreshUserInfo();
                OnEquipButtonClick(item);
                onSuccessfully?.Invoke();
            }
            , () =>
            {
                MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage("Error!", "RequiestPurchaise failed...");
                MainMenuApplication.Instance.View.LockView.Disable();
            }, amount: 1);
        }

        public void OnEquipButtonClick(LeaseEquipItemPossession item)
        {
            // Equipping is handed to ArsenalController.RequestEquip, so its lock and view updates
            // apply to lease items too.
            MainMenuApplication.Instance.Controller.ArsenalController.RequestEquip(item.Possession);
        }
    }
}
