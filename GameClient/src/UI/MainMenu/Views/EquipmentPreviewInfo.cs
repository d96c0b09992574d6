/*
 * Equipment preview message giving the selected item and whether the arsenal button was clicked.
 */
namespace GameClient.UI.MainMenu.Views
{
    public struct EquipmentPreviewInfo
    {
        public EquipItemInfo itemSelected;
        public bool arsenalButtonClicked;
    }

}
