/*
 * Observer notified with the item when an arsenal item is selected.
 */
namespace GameClient.UI.MainMenu.Views.Arsenal
{

    public interface IArsenalItemObjectObserver
    {
        void SelectItem(EquipItemInfo item);
    }
}
