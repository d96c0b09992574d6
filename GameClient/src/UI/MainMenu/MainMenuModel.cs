/*
 * Groups the data models of the main menu panels, which are all created together with this model.
 * The client-server time difference is read from the lobby connection on each access rather than
 * stored here.
 */
using GameClient.UI.MainMenu.Models;
using GameClient.UI.MainMenu.Models.ArsenalWindow;
using GameClient.UI.MainMenu.Models.CraftWindowModel;
using System;
using GameClient.Network;

namespace GameClient.UI.MainMenu
{
    public class MainMenuModel
    {
        public static TimeSpan ClientServerTimeDiff
        {
            get { return LobbyNet.instance.ClientServerTimeDiff; }
        }

        /// <summary>
        /// MainMenuController reads this at start to refresh its store panel model.
        /// </summary>
        public ArsenalPanelModel ArsenalPanelModel = new ArsenalPanelModel();
        public MatchSearchingModel MatchSearchingModel = new MatchSearchingModel();
        public CraftPanelModel CraftPanelModel = new CraftPanelModel();
        public UserInfoModel UserInfoModel = new UserInfoModel();
        public BankPanelModel BankPanelModel = new BankPanelModel();
        public MaterialsUpgradePanelModel MaterialsUpgradePanelModel = new MaterialsUpgradePanelModel();
        public PremiumPanelModel PremiumPanelModel = new PremiumPanelModel();
        public AdsPanelModel AdsPanelModel = new AdsPanelModel();
    }
}
