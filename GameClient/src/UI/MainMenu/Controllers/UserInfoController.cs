/*
 * Refreshes user info by updating the model first and then the view, so the view redraws from the
 * updated model data.
 */
using GameClient.UI.MainMenu.Views;
using GameClient.UI.MainMenu.Models;

namespace GameClient.UI.MainMenu.Controllers
{
    /**
     * Controller for the UserInfoView
     */
    public class UserInfoController : IReferencingObject
    {
        public void InitReferences()
        {
        }

		public void RefreshUserInfo()
        {
            MainMenuApplication.Instance.Model.UserInfoModel.RefreshUserInfo();
            MainMenuApplication.Instance.View.UserInfoView.RefreshUserInfo();
        }
    }

}
