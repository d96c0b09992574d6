/*
 * Extends ShortRepairInfoView with a repair cost label and a repair button whose caption repeats
 * the cost. Clicking the button asks the arsenal controller to repair the shown item.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public class RepairInfoView : ShortRepairInfoView
    {
        protected IObjectConcealer repairButtonConcealer;

        protected Button button;
        private Text costLabel;
        private Text buttonLabel;

        private IObjectConcealer costObjectConcealer;

        /// <summary>
        /// InitButton attaches its listener to the button field assigned in BindGameObjects.
        /// </summary>
        public RepairInfoView(Transform rootTransform) : base(rootTransform)
        {
            InitButton();
        }

        /// <summary>
        /// Expects a non-null possession, since the cost labels read its RepairCost and Health.
        /// </summary>
        public override void Show(EquipItemPossession possession)
        {
            base.Show(possession);
            SetCostLabel(possession);
            SetButtonLabel(possession);
        }

        public override void Hide()
        {
            base.Hide();

            costObjectConcealer.Hide();

            repairButtonConcealer.Hide();
        }

        protected override void Show()
        {
            base.Show();

            costObjectConcealer.Show();
            repairButtonConcealer.Show();
        }

        /// <summary>
        /// currentItem is read at click time, so the click repairs whichever item was shown last.
        /// </summary>
        protected void InitButton()
        {
            button.onClick.AddListener(() => { MainMenuApplication.Instance.Controller.ArsenalController.RequestRepair(currentItem); });
        }


        protected override void BindGameObjects(Transform rootTransform)
        {
            base.BindGameObjects(rootTransform);
            costLabel = rootTransform.FindChildComponent<Text>("CostObject/CostText");
            buttonLabel = rootTransform.FindChildComponent<Text>("Button/Text");
            button = rootTransform.FindChildComponent<Button>("Button");

            repairButtonConcealer = new SimpleObjectConcealer(rootTransform.Find("Button").gameObject);

            costObjectConcealer = new SimpleObjectConcealer(rootTransform.Find("CostObject").gameObject);
        }

        /// <summary>
        /// Cost scales with missing health: RepairCost 3 and Health 70 give 3 * 30 = 90.
        /// SetButtonLabel repeats the formula, so change both together.
        /// </summary>
        private void SetCostLabel(EquipItemPossession item)
        {
            var cost = item.RepairCost*(100 - item.Health);
            costLabel.text = cost.ToString();
        }

        private void SetButtonLabel(EquipItemPossession item)
        {
            var cost = item.RepairCost * (100 - item.Health);
            buttonLabel.text = $"{LocalizationManager.instance.GetLocalizedValue("Repair")}({cost.ToString()})";
        }
    }
}
