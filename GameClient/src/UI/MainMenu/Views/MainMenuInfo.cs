/*
 * Main menu message combining preview info, the battle-button click and activity info.
 */
namespace GameClient.UI.MainMenu.Views
{ 
    public struct MainMenuInfo
    {
        public EquipmentPreviewInfo equipmentPreviewInfo;
        public bool toBattleButtonClicked;
        public ActivityInfo activityInfo;
    }
}
