/*
 * Progression states of an arsenal item, from locked through equipped.
 */
namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public enum ArsenalItemStates
    {
        Locked,
        Unlocked,
        Bought,
        Equipped
    }
}
