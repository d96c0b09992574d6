/*
 * Recipe view shown for either an item definition or an owned possession.
 */
namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public interface IRecipeView
    {
        void Show(EquipItemInfo item);
        void Show(EquipItemPossession possession);
        void Hide();
    }
}
