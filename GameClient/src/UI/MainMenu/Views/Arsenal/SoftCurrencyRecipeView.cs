/*
 * Shows the soft-currency upgrade offer for an item the player owns: the next-level cost, an
 * upgrade caption, and an animated difference of the stat at index 1 between the current and
 * next-level stats. Show(EquipItemInfo) looks up the possession. Show(EquipItemPossession) hides
 * everything when the possession is missing or at max level. The button checks soft currency at
 * click time and either opens the bank or asks the arsenal controller for the upgrade.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public class SoftCurrencyRecipeView : CraftRecipeView
    {
        private Text upgradeText;
        private IObjectConcealer upgradeInfoObjectConcealer;
        private int currentRecipeLevel;
        private EquipItemPossession currentItem;

        private AnimatedDigitsText nextLevelDamageLabel;
        private IObjectConcealer damageDiffLabelConcealer;

        public SoftCurrencyRecipeView(Transform rootTransform) : base(rootTransform)
        {
        }

        public override void Show(EquipItemInfo item)
        {
            var possession = MainMenuApplication.Instance.Model.ArsenalPanelModel.TryGetPossession(item);

            Show(possession);
        }

        /// <summary>
        /// Everything targets Level + 1: a level 2 item reads Stats[3] and UpgradeRecipes[3].
        /// </summary>
        public override void Show(EquipItemPossession item)
        {
            if (item == null)
            {
                ClientMonitor.logger.Log(Common.Debug.LogTag.Client, "Item == null, so the recipe will be hidden");
                Hide();
                return;
            }

            if (item.IsMaxLevel)
            {
                ClientMonitor.logger.Trace(Common.Debug.LogTag.Client, "The item has max level, so the recipe will be hidden");
                Hide();
                return;
            }

            Show();

            EquipItemStats nextLevelStats;
            // When next-level stats are missing, only the difference label is hidden; the cost and
            // caption still show.
            if (item.Stats.TryGetValue(item.Level + 1, out nextLevelStats))
            {
                ShowDamageDifference(item.CurrentStats, nextLevelStats);
            }
            else
            {
                damageDiffLabelConcealer.Hide(); 
            }

            // Must be assigned before SetCostLabel and SetUpgradeInfoLabel, which both read it.
            currentItem = item;

            SetCostLabel();
            SetUpgradeInfoLabel();
        }

        public override void Hide()
        {
            base.Hide();

            upgradeInfoObjectConcealer.Hide();
            damageDiffLabelConcealer.Hide();
        }

        protected override void Show()
        {
            base.Show();

            upgradeInfoObjectConcealer.Show();
        }

        /// <summary>
        /// Relies on Show having already rejected max-level items before indexing the next level.
        /// </summary>
        protected override void SetCostLabel()
        {
            costText.text = currentItem.UpgradeRecipes[currentItem.Level + 1].SoftCurrency.ToString();
        }

        /// <summary>
        /// For a level 2 item this gives the localized "Upgrade(Level 3)".
        /// </summary>
        private void SetUpgradeInfoLabel()
        {
            upgradeText.text =
                string.Format("{0}({1} {2})", LocalizationManager.instance.GetLocalizedValue("Upgrade"),
                    LocalizationManager.instance.GetLocalizedValue("Level"), (currentItem.Level + 1));
        }

        /// <summary>
        /// The listener reads currentItem at click time and compares current soft currency with the
        /// next-level cost. If funds are short, the bank opens on the soft currency tab and no
        /// upgrade is requested.
        /// </summary>
        protected override void InitButton(Button button)
        {
            button.onClick.AddListener(() =>
            {
                if (MainMenuApplication.Instance.Model.UserInfoModel.SoftCurrency < currentItem.UpgradeRecipes[currentItem.Level + 1].SoftCurrency)
                {
                    MainMenuApplication.Instance.View.BankView.Open(BankView.ProductCategory.SoftCurrency);
                    return;
                }

                MainMenuApplication.Instance.Controller.ArsenalController.RequestUpgrade(currentItem);
            });
        }

        protected override void BindGameObjects(Transform rootTransform)
        {
            base.BindGameObjects(rootTransform);

            upgradeText = rootTransform.FindChildComponent<Text>("UpgradeInfo");

            upgradeInfoObjectConcealer = new SimpleObjectConcealer(rootTransform.Find("UpgradeInfo").gameObject);

            nextLevelDamageLabel = rootTransform.FindChildComponent<AnimatedDigitsText>("DamageDifference");

            damageDiffLabelConcealer = new SimpleObjectConcealer(nextLevelDamageLabel.gameObject);
        }

        /// <summary>
        /// Both stats are cast to int before subtracting. Current 10 and next 14 animate 0 to 4
        /// after "Damage +". Equal values hide the label, so "-" appears only for a negative
        /// difference.
        /// </summary>
        private void ShowDamageDifference(EquipItemStats current, EquipItemStats next)
        {
            damageDiffLabelConcealer.Show();

            var damageDiff = (int)next[1].stat - (int)current[1].stat;

            if (damageDiff == 0)
            {
                damageDiffLabelConcealer.Hide();
                return;
            }

            string plusOrMinus = (damageDiff >= 0) ? "+" : "-";

            var text = string.Format("{0} {1}", LocalizationManager.instance.GetLocalizedValue("Damage"), plusOrMinus);
            nextLevelDamageLabel.Set(text, "0");
            nextLevelDamageLabel.PlayLerpTextAnimation(0, damageDiff);
        }
    }
}
