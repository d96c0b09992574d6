/*
 * Exposes the list of random item possessions a chest contains.
 */
using System.Collections.Generic;

namespace GameClient.UI.MainMenu
{
    public interface IChestItemInfo
    {
        List<RandomItemPossession> InsideContent { get; }
    }
}
