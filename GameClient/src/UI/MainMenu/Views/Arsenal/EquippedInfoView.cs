/*
 * Shows either an equipped label or an equip button for an owned item. SetItem picks one of the
 * two, and a null possession hides both. The button asks the arsenal controller to equip the item
 * most recently passed to SetItem.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public class EquippedInfoView
    {
        public EquippedInfoView(Transform rootTransform)
        {
            // Registering the listener before the concealers exist works, because the listener
            // reads currentItem only when clicked and so acts on the item from the last SetItem.
            InitButton(rootTransform.FindChildComponent<Button>("Button"));
            BindGameObjects(rootTransform);
        }

        public void SetItem(EquipItemPossession item)
        {
            // The item is stored even when it is null; in that case the button is hidden below.
            currentItem = item;

            if (item == null)
            {
                ClientMonitor.logger.Warning(
                    Common.Debug.LogTag.UI,
                    "Item == null, so equipped info view will be hidden");
                Hide();
                return;
            }

            // For an owned item, exactly one of the label and the button is visible.
            if (item.IsEquipped)
            {
                textConcealer.Show();
                buttonConcealer.Hide();
            }
            else
            {
                textConcealer.Hide();
                buttonConcealer.Show();
            }
        }

        public void Hide()
        {
            textConcealer.Hide();
            buttonConcealer.Hide();
        }

        private void BindGameObjects(Transform rootTransform)
        {
            textConcealer = new SimpleObjectConcealer(rootTransform.Find("EquippedText").gameObject);
            buttonConcealer = new SimpleObjectConcealer(rootTransform.Find("Button").gameObject);
        }

        private void InitButton(Button button)
        {
            button.onClick.AddListener(
                () => MainMenuApplication.Instance.Controller.ArsenalController.RequestEquip(currentItem));
        }

        private IObjectConcealer textConcealer;
        private IObjectConcealer buttonConcealer;
        private EquipItemPossession currentItem;
    }
}
