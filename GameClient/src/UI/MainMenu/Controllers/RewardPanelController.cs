/*
 * Turns earned experience into levels and then shows level-up awards. CheckLevelUp compares
 * experience with the next level's requirement. If it is met, it buys that level through a server
 * purchase of its price id behind a lock window. OnLevelUpSuccess sends analytics, refreshes user
 * info and checks again, so several levels earned at once are bought with one request each. When
 * no further level is due, TryShowLevelUpAward shows award screens one after another while the
 * displayed level differs from the model's level.
 */
using Common;
using GameClient.Analytics;
using GameClient.Network;
using GameClient.UI.MainMenu.Views;
using GameClient.UI.MainMenu.Models;
using static Common.Lobby.Protocol.L2C;

namespace GameClient.UI.MainMenu.Controllers
{
    public class RewardPanelController : IReferencingObject
    {
        private RewardPanelView view;

        private int minNotShownLevel;
        private bool isFirstUserInfoRefresh = true;

        public void InitReferences()
        {
            view = MainMenuApplication.Instance.View.RewardPanelView;
        }

        public void TryShowMatchAward(int levelBeforeAward)
        {
        }

        /// <summary>
        /// Returns true when an award screen was opened. Closing that screen calls this method
        /// again, so screens keep coming while the two levels differ. Once they match, the award
        /// window closes and false is returned.
        /// </summary>
        public bool TryShowLevelUpAward()
        {
            var userInfoView = MainMenuApplication.Instance.View.UserInfoView;
            var userModel = MainMenuApplication.Instance.Model.UserInfoModel;

            if (userInfoView.DisplayedLevel != userModel.UserLevel)
            {
                view.MatchAwardClose();
                // The award shown is for the level right after the one on display, e.g. displayed
                // 4 and real level 6 shows the level 5 award first.
                view.ShowLevelUpAward(userInfoView.DisplayedLevel + 1, () =>
                {
                    TryShowLevelUpAward();
                });
                return true;
            } else
            
            {
                view.LevelUpAwardClose();
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a level-up request was sent.
        /// </summary>
        private bool CheckLevelUp()
        {
            int currentLevel = MainMenuApplication.Instance.Model.UserInfoModel.UserLevel;
            int xp = MainMenuApplication.Instance.Model.UserInfoModel.Experience;

            // The length check keeps the index in range: at level 3 the array needs at least 5
            // entries to read entry 4. At the last level in the table nothing happens.
            if ( ItemsManager.Instance.LevelUpRequirements.Length > currentLevel + 1 &&
                xp >= ItemsManager.Instance.LevelUpRequirements[currentLevel + 1].experienceRequirement)
            {
                MainMenuApplication.Instance.View.LockView.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnLevelUp"), 0.5f);
                LobbyNet.instance.RequestPurchase(ItemsManager.Instance.LevelUpRequirements[currentLevel + 1].priceId, (buyBundles) =>
                {
                    // currentLevel + 1 is captured when the request is made, so the reported level
                    // is the one requested.
                    OnLevelUpSuccess(buyBundles, currentLevel + 1);
                }, () =>
                {
                    OnLevelUpFail();
                }, 1);
                return true;
            }

            return false;
        }

        public void RefreshUserInfo()
        {
            // The return value is ignored here.
            CheckLevelUp();
        }

        private void OnLevelUpSuccess(BuyBundleResult buyBundles, int receivedLevel )
        {
            SendAnalyticEvents(buyBundles, receivedLevel);

            MainMenuApplication.Instance.View.LockView.Disable();
            MainMenuApplication.Instance.Controller.UserInfoController.RefreshUserInfo();
            MainMenuApplication.Instance.Controller.ArsenalController.ClothesWindowController.RefreshUserInfo();

            // Each success re-checks experience, e.g. enough for two levels gives two purchases in
            // a row; awards are shown only after the last one.
            if (!CheckLevelUp())
            {
                TryShowLevelUpAward();
            }
        }
        
        private void OnLevelUpFail()
        {
            MainMenuApplication.Instance.View.LockView.Disable();
            MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage("ОШИБКА!", "ОШИБКА СИНХРОНИЗАЦИИ С СЕРВЕРОМ");
            UnityEngine.Debug.LogWarning("LevelUp failed!");
        }

        private void SendAnalyticEvents(BuyBundleResult buyBundles, int receivedLevel)
        {
            int hardCurrency = 0;
            int softCurrency = 0;

            // Each matching entry overwrites rather than adds, so with hard currency entries of 5
            // and then 3 the reported amount is 3.
            foreach (var item in buyBundles.ItemAmount)
            {
                if (item.item == ItemsManager.Instance.HardCurrencyId)
                {
                    hardCurrency = item.amount;
                } else if (item.item == ItemsManager.Instance.SoftCurrencyId)
                {
                    softCurrency = item.amount;
                }
            }
            
            GameEvent expToNextLevelEvent = new GameEvent("levelUp");
            expToNextLevelEvent.AddParam("level", receivedLevel.ToString());
            ClientAnalytics.instance.SendEvent(expToNextLevelEvent);

            // The levelUp event is always sent; the currency events are sent only for positive
            // amounts.
            if (hardCurrency > 0)
            {
                GameEvent familyAndFriendsGiftsSendEvent = new GameEvent("hardCurrencyReceived");
                familyAndFriendsGiftsSendEvent.AddParam("level", receivedLevel.ToString());
                familyAndFriendsGiftsSendEvent.AddParam("amount", hardCurrency.ToString());
                familyAndFriendsGiftsSendEvent.AddParam("source", "levelUp");
                ClientAnalytics.instance.SendEvent(familyAndFriendsGiftsSendEvent);
            }

            if (softCurrency > 0)
            {
                GameEvent familyAndFriendsGiftsSendEvent = new GameEvent("softCurrencyReceived");
                familyAndFriendsGiftsSendEvent.AddParam("level", receivedLevel.ToString());
                familyAndFriendsGiftsSendEvent.AddParam("amount", softCurrency.ToString());
                familyAndFriendsGiftsSendEvent.AddParam("source", "levelUp");
                ClientAnalytics.instance.SendEvent(familyAndFriendsGiftsSendEvent);
            }
        }
    }
}
