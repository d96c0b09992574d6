/*
 * Handles equip, unequip and purchase events for consumable items: equip and unequip lock the view
 * with a wait message, ask the current profile to change the equipment and release the lock in the
 * completion callback, while the refresh methods reload the consumables model and related panels.
 */
using Common;
using GameClient.Network;
using GameClient.UI.MainMenu.Models.ArsenalWindow;

namespace GameClient.UI.MainMenu.Controllers.Arsenal
{
    public class ConsumableItemsController
    {
        public void OnEquipClick(EquipItemPossession item)
        {
            var lockWindow = MainMenuApplication.Instance.View.LockView;
            lockWindow.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnEquipClick"), 1);
            LobbyNet.instance.CurrentProfile.RequiestEquip(item, () =>
            {
                lockWindow.Disable();
                // Only equipping refreshes the user info view after completion.
                MainMenuApplication.Instance.View.UserInfoView.RefreshUserInfo();
            });
        }

        public void OnUnequipClick(EquipItemPossession item)
        {
            var lockWindow = MainMenuApplication.Instance.View.LockView;
            lockWindow.Enable(LocalizationManager.instance.GetLocalizedValue("WaitMessageOnEquipClick"), 1);
            // Unequipping targets the EquipmentSlot.GearItem1 slot; the item argument does not
            // choose the slot.
            LobbyNet.instance.CurrentProfile.RequiestUnequip(EquipmentSlot.GearItem1, () =>
            {
                lockWindow.Disable();
            });
        }

        public void OnItemBought(EquipItemInfo item)
        {
            MainMenuApplication.Instance.Model.ArsenalPanelModel.ConsumablesModel.RefreshUserInfo();
            MainMenuApplication.Instance.Controller.UserInfoController.RefreshUserInfo();
            MainMenuApplication.Instance.Model.ArsenalPanelModel.StorePanelModel.RefreshUserInfo();
        }

        public void RefreshUserInfo()
        {
            MainMenuApplication.Instance.Model.ArsenalPanelModel.ConsumablesModel.RefreshUserInfo();
        }
    }
}
