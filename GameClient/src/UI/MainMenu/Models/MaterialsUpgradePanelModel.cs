/*
 * Pairs the equipment item being upgraded with its own chest panel state.
 */
using GameClient.Network;

namespace GameClient.UI.MainMenu.Models
{
    public class MaterialsUpgradePanelModel
    {
        public EquipItemPossession TargetItem;
        public ChestsPanelModel ChestsPanelModel = new ChestsPanelModel();
    }
}
