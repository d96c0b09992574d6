/*
 * Observer notified with the chosen category, a flags value that may combine several.
 */
namespace GameClient.UI.MainMenu.Views.Arsenal
{

    public interface ICategoryFilterObserver
    {
        void SelectCategory(ItemCategory category);
    }

}
