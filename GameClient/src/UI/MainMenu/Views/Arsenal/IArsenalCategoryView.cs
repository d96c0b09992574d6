/*
 * Minimal show and hide contract for an arsenal category view.
 */
using GameClient;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public interface IArsenalCategoryView
    {
        void Show();
        void Hide();
    }

}
