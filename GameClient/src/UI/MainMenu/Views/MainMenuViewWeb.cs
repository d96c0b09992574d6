/*
 * Web-specific main menu view that also binds the user info view found on the top panel.
 */
namespace GameClient.UI.MainMenu.Views {
    public sealed class MainMenuViewWeb : MainMenuView {
        protected override void BindGameObjects() {
            base.BindGameObjects();
            userInfoView = TopPanelView.GetComponent<UserInfoView>();
        }
    }
}
