/*
 * Owns the main menu's sub-controllers and passes setup and refresh calls on to them.
 * InitReferences sets up each sub-controller and stores the view and model from
 * MainMenuApplication.Instance, so that instance must already hold them. OnApplicationStart runs
 * the first refresh and shows a one-time notice after the player was kicked for being idle.
 * RefreshUserInfo updates every panel, the 3D player model and the equipment preview.
 */
using GameClient.UI.MainMenu.Controllers;
using GameClient.UI.MainMenu.Controllers.Arsenal;
using GameClient.UI.MainMenu.Views;
using GameClient.UI.MainMenu.Views.Arsenal;
using UnityEngine;

namespace GameClient.UI.MainMenu
{
    public class MainMenuController : IReferencingObject
    {
        public TopPanelController TopPanelController = new TopPanelController();
        public RewardPanelController RewardPanelController = new RewardPanelController();
        public BankController BankController = new BankController();
        public LogPanelController LogPanelController = new LogPanelController();
        public ArsenalController ArsenalController = new ArsenalController();
        public UserInfoController UserInfoController = new UserInfoController();
        private MainMenuView view;
        private MainMenuModel model;

        public void InitReferences()
        {
            ArsenalController.InitReferences();
            TopPanelController.InitReferences();
            RewardPanelController.InitReferences();
            BankController.InitReferences();
            LogPanelController.InitReferences();
            UserInfoController.InitReferences();
            view = MainMenuApplication.Instance.View;
            model = MainMenuApplication.Instance.Model;
        }

        public void OnApplicationStart()
        {
            TopPanelController.RefreshUserInfo();
            BankController.RefreshUserInfo();
            UserInfoController.RefreshUserInfo();
            RewardPanelController.RefreshUserInfo();
            MainMenuApplication.Instance.Model.ArsenalPanelModel.StorePanelModel.RefreshUserInfo();

            // The flag is cleared after the message is shown, so the notice appears only once per
            // kick.
            if (AFKKick.kickForBeingIdle)
            {
                MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage("ВНИМАНИЕ!", "ВЫ БЫЛИ ОТКЛЮЧЕНЫ ОТ МАТЧА ЗА БЕЗДЕЙСТВИЕ");
                AFKKick.kickForBeingIdle = false;
            }
        }

        /// <summary>
        /// Unlike OnApplicationStart, this refresh also covers the arsenal controller, the 3D
        /// player model and the equipment preview.
        /// </summary>
        public void RefreshUserInfo()
        {
            TopPanelController.RefreshUserInfo();
            ArsenalController.RefreshUserInfo();
            BankController.RefreshUserInfo();
            UserInfoController.RefreshUserInfo();
            RewardPanelController.RefreshUserInfo();
            MainMenuApplication.Instance.View.PlayerModel3DView.LoadPlayersEquip();
            MainMenuApplication.Instance.View.EquipmentPreviewView.RefreshUserInfo();
        }
    }
}
