/*
 * Upgrades a possessed item, optionally after buying its missing craft materials with hard
 * currency. The total material price is checked against the balance, a shortfall opens the bank,
 * and otherwise one purchase request is sent per missing material. The shared materialsCount field
 * counts pending material purchases, and the upgrade request is sent only when the last success
 * brings it to zero. A successful upgrade reports an analytics event and releases the lock.
 */
using Common;
using Common.Debug;
using static Common.Lobby.Protocol.L2C;
using GameClient.Analytics;
using GameClient.Network;
using GameClient.UI.MainMenu.Views;
using System;
using System.Collections.Generic;

namespace GameClient.UI.MainMenu.Controllers.Arsenal
{
    public class UpgradePanelController : IReferencingObject
    {
        /// <summary>
        /// Pending material purchases; raised for each request and lowered on each success or
        /// error.
        /// </summary>
        int materialsCount;

        public void InitReferences()
        {

        }

        public void OnBuyAndUpgradeButtonClick(EquipItemPossession possession, Dictionary<CraftMaterial.Cost, int> missingMaterialsCost, Action onCompleted)
        {
            // Total cost is the sum of hard currency price times quantity, e.g. one material at 5
            // × 3 plus another at 10 × 2 gives 35.
            int priceLeft = 0;
            foreach (var item in missingMaterialsCost)
                priceLeft += item.Key.HardCurrency * item.Value;

            if (MainMenuApplication.Instance.Model.UserInfoModel.HardCurrency < priceLeft)
            {
                MainMenuApplication.Instance.View.BankView.Open(BankView.ProductCategory.HardCurrency);
                return;
            }

            RequestPurchaiseMaterials(missingMaterialsCost, possession, onCompleted);
        }

        public void OnUpgradeButtonClick(EquipItemPossession possession, Action onComplete = null)
        {
            RequestUpgrade(possession, onComplete);
        }

        //-----------------
        //-Private Methods-
        //-----------------
        void RequestUpgrade(EquipItemPossession possession, Action onComplete = null)
        {
            MainMenuApplication.Instance.View.LockView.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnUpgradeClick"));
            // The upgrade pays the possession's Recipe price; onComplete runs only after a
            // successful purchase.
            LobbyNet.instance.RequestPurchase(possession.Recipe.PriceId, (result) =>
            {
                OnWeaponUpgradeSuccessful(possession);
                onComplete?.Invoke();
            }
            , () =>
            {
                OnError();
            }, amount: 1);
        }

        void OnWeaponUpgradeSuccessful(EquipItemPossession possession)
        {
            var ev = new GameEvent("weaponUpgrade");
            ev.AddParam("itemId", possession.Id.ToString());
            ev.AddParam("playerLevel", MainMenuApplication.Instance.Model.UserInfoModel.UserLevel.ToString());
            // Reports the level after the upgrade as the possession's Level + 1.
            ev.AddParam("itemLevel", (possession.Level + 1).ToString());
            ClientAnalytics.instance.SendEvent(ev);
            MainMenuApplication.Instance.View.LockView.Disable();
        }

        void RequestPurchaiseMaterials(Dictionary<CraftMaterial.Cost, int> missingMaterialsCost, EquipItemPossession possession, Action onCompleted)
        {
            MainMenuApplication.Instance.View.LockView.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnMaterialPurchaiseClick"), 0.5f);
            foreach (var item in missingMaterialsCost)
            {
                var recipe = item.Key;
                var priceId = recipe.PriceId;
                var amount = item.Value;
                // Each material adds one pending purchase before its request is sent; the
                // dictionary value is the quantity bought in that request.
                materialsCount++;
                LobbyNet.instance.RequestPurchase(priceId,
                    (result) => OnPurchaiseMaterialSuccess(missingMaterialsCost, possession, onCompleted),
                    () => OnError(possession.Recipe, priceId), amount);
            }
        }

        void OnPurchaiseMaterialSuccess(Dictionary<CraftMaterial.Cost, int> missingMaterialsCost, EquipItemPossession possession, Action onCompleted)
        {
            materialsCount--;
            // Only the last outstanding success refreshes the top panel and store model and starts
            // the upgrade, e.g. with three materials the third success triggers it.
            if (materialsCount == 0)
            {
                MainMenuApplication.Instance.Controller.TopPanelController.RefreshUserInfo();
                MainMenuApplication.Instance.Model.ArsenalPanelModel.StorePanelModel.RefreshUserInfo();
                RequestUpgrade(possession, onCompleted);
            }
        }

        void OnError(Recipe recipe = default, ulong id = 0)
        {
            // Detailed logging runs only when a recipe with a non-zero PriceId is passed, as the
            // material purchase path does; every call then releases the lock, shows the localized
            // failure message and lowers materialsCount.
            if (recipe.PriceId != 0)
            {
                UnityEngine.Debug.LogError($"Can't buy some item in {recipe.ToString()}. Error was occurred, when try buy price {id.ToString()}");
                ClientMonitor.logger.Error(LogTag.CLIENT_UI, $"Can't buy some item in {recipe.ToString()}. Error was occurred, when try buy price {id.ToString()}");
            }
            MainMenuApplication.Instance.View.LockView.Disable();
            var header = LocalizationManager.instance.GetLocalizedValue("ErrorMessageEquipUpgradeFailedHeader");
            var text = LocalizationManager.instance.GetLocalizedValue("ErrorMessageEquipUpgradeFailedText");
            MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage(header, text);
            materialsCount--;
        }
    }
}
