/*
 * Pairs a copied item description with the amount owned and the possession id. Both are fixed when
 * the object is built.
 */
using GameClient.Resources;
using GameClient.UI.MainMenu;

namespace GameClient.UI.MainMenu
{
    public class ItemPossession : BaseItemInfo, IItemPossession
    {
        public ItemPossession(BaseItemInfo item, int amount, ulong possessionId) : base(item)
        {
            Amount = amount;
            PossessionId = possessionId;
        }

        public ulong PossessionId { get; private set; }
        public int Amount { get; private set; }
    }
}
