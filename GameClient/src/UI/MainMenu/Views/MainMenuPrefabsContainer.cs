/*
 * Gathers references to main-menu panels, windows and scene objects on one MonoBehaviour. The
 * public fields are serialized by Unity, so they are set in the Inspector and stay null when left
 * unassigned. The class has no logic and does no lookups of its own.
 */
namespace GameClient.UI.MainMenu.Views {
    using GameClient.UI.MainMenu.Views.MatchResults;
    using GameClient.UI.MainMenu.Views.MatchSearching;
    using UnityEngine;

    /// <summary>
    /// Inspector-assigned references to main-menu views and objects.
    /// </summary>
    public sealed class MainMenuPrefabsContainer : MonoBehaviour {
        public TopPanelView TopPanelView;
        public UserInfoView UserInfoView;
        public SettingsPanelView SettingsPanelView;
        public LockWindowView LockView;
        public MessagesPanelView MessagesPanelView;
        public ChestOpenAnimationController ChestOpenAnimationView;
        public PremiumPanelView PremiumPanelView;
        public RewardPanelView RewardPanelView;
        public AdsPanelView AdsView;
        public MatchResultsView MatchResultsView;
        public MatchSearchingScreen MatchSearchingView;
        public GameObject PlayerModelPreloader;
        public GameObject VersionPanel;
        public GameObject AdsPanelOpenButton;
        public GameObject arsenalNew;
    }
}
