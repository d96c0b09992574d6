/*
 * Owned item record giving a 64-bit possession id and the held amount.
 */
namespace GameClient.UI.MainMenu
{
    public interface IItemPossession
    {
        ulong PossessionId { get; }
        int Amount { get; }
    }
}
