/*
 * Extends LeaseItemView with a rent button that opens a LeaseOptionsPopup for the detected lease
 * item. The button is visible only when lease info exists for the item and the user does not own
 * it.
 */
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public class LeaseItemViewButton : LeaseItemView
    {
        private LeaseOptionsPopup leaseOptionsPopup = new LeaseOptionsPopup();
        private IObjectConcealer buttonConcealer;
        private Button button;

        /// <summary>
        /// SetButton must be called before Init; otherwise visibility is not processed and a
        /// warning is logged.
        /// </summary>
        public override void Init(ulong itemId)
        {
            base.Init(itemId);
            SetButtonVision();
        }

        /// <summary>
        /// Removes the listener from the previous button, so replacing the button does not leave a
        /// stale handler.
        /// </summary>
        public void SetButton(Button button)
        {
            if (this.button != null)
            {
                this.button.onClick.RemoveListener(ToRent);
            }

            this.button = button;
            buttonConcealer = new SimpleObjectConcealer(button.gameObject);
            button.onClick.AddListener(ToRent);
        }

        /// <summary>
        /// Show runs before SetItem, so the popup's grid exists when its option buttons are
        /// created.
        /// </summary>
        private void ToRent()
        {
            leaseOptionsPopup.Show();
            leaseOptionsPopup.SetItem(detector.ItemInfo);
        }

        private void SetButtonVision()
        {
            if (button == null)
            {
                ClientMonitor.logger.Warning(Common.Debug.LogTag.Client, "buttonConcealer == null! The button will not be processed");
                return;
            }

            if (detector.ItemInfo == null)
            {
                buttonConcealer.Hide();
            }
            else
            {
                if (detector.ItemPossession == null)
                {
                    buttonConcealer.Show();
                }
                else
                {
                    buttonConcealer.Hide();
                }
            }
        }
    }
}
