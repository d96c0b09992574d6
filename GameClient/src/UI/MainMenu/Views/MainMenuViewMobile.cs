/*
 * Mobile main menu: after the base panels are bound, it adds the user info panel, the ads button
 * and the ads panel, and it routes ads-panel messages to the equipment preview and the battle
 * button.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views
{
    public sealed class MainMenuViewMobile : MainMenuView
    {
        private AdsPanelView adsView;
        #region Properties
        
        public AdsPanelView AdsView { get { return adsView; } }

        #endregion
        #region Methods

        protected override void BindGameObjects()
        {
            base.BindGameObjects();

            // Must follow base.BindGameObjects, because UserInfoView's Awake looks up a
            // TopPanelView, which has to exist by then.
            AddObject(PrefabsContainer.UserInfoView, out userInfoView);
            AddObject(PrefabsContainer.AdsPanelOpenButton).transform.SetSiblingIndex(1);
            AddObject(PrefabsContainer.AdsView, out adsView);

            // Both panels are moved ahead of the top panel in sibling order, so the top panel
            // draws over them.
            UserInfoView.transform.SetSiblingIndex(TopPanelView.transform.GetSiblingIndex() - 1);
            AdsView.transform.SetSiblingIndex(TopPanelView.transform.GetSiblingIndex() - 1);

            userInfoView.SetMediator(this);
            adsView.SetMediator(this);
        }

        /// <summary>
        /// The base routing runs first. It has no ads branch, so the two never overlap.
        /// </summary>
        public override void Send(MainMenuInfo info, IColleague<MainMenuInfo> colleague)
        {
            base.Send(info, colleague);

            if (colleague == adsView)
            {
                equipmentPreviewView.Notify(info);
                toBattleButtonView.Notify(info);
            }
        }

        #endregion
    }
}
