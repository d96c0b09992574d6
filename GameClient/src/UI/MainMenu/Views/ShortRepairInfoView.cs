/*
 * Shows a fill bar for an equipment item's health: the bar fills to health/100 and is colored by
 * threshold, and the whole state object is hidden for a null item or, when hideIfFullHealth is
 * set, at health 100. Visibility goes through an object concealer created around the bound
 * StateObject.
 */
using Common;
using Common.Debug;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views
{
    public class ShortRepairInfoView : IRepairInfoView
    {
        public bool hideIfFullHealth = true;

        public ShortRepairInfoView(Transform rootTransform)
        {
            // BindGameObjects is virtual and called here, so an override runs before a derived
            // class's own constructor body.
            BindGameObjects(rootTransform);
            notDamagedColor = Color.green;
            wornDamagedColor = Color.yellow;
            brokenColor = Color.red;
        }

        public Color32 notDamagedColor { get; set; }

        public Color32 wornDamagedColor { get; set; }

        public Color32 brokenColor { get; set; }

        //Fill display with data about item and show it
        public virtual void Show(EquipItemPossession item)
        {
            // The item is stored even when it is null and the view gets hidden.
            currentItem = item;

            if (item == null)
            {
                ClientMonitor.logger.Trace(LogTag.CLIENT_UI, "Item == null! Repair view will be hidden.");
                Hide();
                return;
            }

            if (hideIfFullHealth && item.Health == 100)
            {
                ClientMonitor.logger.Trace(LogTag.CLIENT_UI, "Item health == maxHealth. Repair view will be hidden");
                Hide();
                return;
            }

            SetStateImage(item.Health);
            Show();
        }

        //Hide Repair view component
        public virtual void Hide()
        {
            stateImageConcealer.Hide();
        }

        //show concealers
        protected virtual void Show()
        {
            stateImageConcealer.Show();
        }

        //Fill repair state image
        protected virtual void SetStateImage(int health)
        {
            // E.g. health 65 gives a fill of 0.65 and, being below 80 but at least 60, the worn
            // color; 59 or less gets the broken color.
            stateImage.fillAmount = health / 100f;

            if (health >= 80)
            {
                stateImage.color = notDamagedColor;
                return;
            }
            else if (health >= 60)
            {
                stateImage.color = wornDamagedColor;
                return;
            }
            else
            {
                stateImage.color = brokenColor;
                return;
            }
        }

        //Find and bind Unity gameobjects from prefab
        protected virtual void BindGameObjects(Transform rootTransform)
        {
            stateImage = rootTransform.FindChildComponent<Image>("StateObject/Fill");
            // Filled type is set so that fillAmount has a visible effect on the image.
            stateImage.type = Image.Type.Filled;
            stateImageConcealer = new SimpleObjectConcealer(rootTransform.Find("StateObject").gameObject);
        }
        //-------------------
        //-Protected Fields-
        //------------------
        protected Image stateImage;
        protected IObjectConcealer stateImageConcealer;
        protected EquipItemPossession currentItem;
    }
}
