/*
 * Chooses which entry an items list selects: the first, the equipped or a custom one.
 */
namespace GameClient.UI.MainMenu.Views.Arsenal
{

    public enum ItemsListMode
    {
        SelectFirst,
        SelectEquipped,
        SelectCustom
    }
}
