/*
 * Repair info view shown for a specific owned equipment item.
 */
namespace GameClient.UI.MainMenu.Views
{
    public interface IRepairInfoView
    {
        void Show(EquipItemPossession item);
        void Hide();
    }

}
