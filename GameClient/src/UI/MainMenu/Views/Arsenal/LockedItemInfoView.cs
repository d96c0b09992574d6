/*
 * Fills and toggles the info text for a locked item, explaining either the level needed or how
 * many upgrade points are still missing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public class LockedItemInfoView
    {
        private Text infoLabel;
        private IObjectConcealer lockedLabelConcealer;
        private IObjectConcealer infoLabelConcealer;

        public LockedItemInfoView(Transform rootTransform)
        {
            BindGameObjects(rootTransform);
        }

        /// <summary>
        /// The locked label is optional and is toggled only after SetLockedLabelConcealer has set
        /// it.
        /// </summary>
        public void Show()
        {
            infoLabelConcealer.Show();
            if (lockedLabelConcealer != null)
            {
                lockedLabelConcealer.Show();
            }
        }

        public void Hide()
        {
            infoLabelConcealer.Hide();
            if (lockedLabelConcealer != null)
            {
                lockedLabelConcealer.Hide();
            }
        }

        /// <summary>
        /// The level requirement is checked first. With requirement 5 and level 3, the level
        /// message shows "5". At level 5 or higher, the points message shows current upgrade points
        /// and the group's required upgradePoints.
        /// </summary>
        public virtual void Init(int itemGroupRequirement, int levelRequirement)
        {
            var requiredPoints = MainMenuApplication.Instance.Model.ArsenalPanelModel.GetGroupRequirement(itemGroupRequirement);
            var currentPoints = MainMenuApplication.Instance.Model.UserInfoModel.UpgradePoints;
            var level = MainMenuApplication.Instance.Model.UserInfoModel.UserLevel;

            if (levelRequirement > level)
            {
                infoLabel.text = string.Format(LocalizationManager.instance.GetLocalizedValue("LockedArmorInfo"),
                    levelRequirement.ToString());
            }
            else
            {
                infoLabel.text =
                    string.Format(
                        LocalizationManager.instance.GetLocalizedValue("LockedWeaponInfo"), currentPoints.ToString(),
                        requiredPoints.upgradePoints.ToString());
            }
        }

        public void SetLockedLabelConcealer(IObjectConcealer lockedLabel)
        {
            lockedLabelConcealer = lockedLabel;
        }

        /// <summary>
        /// Called from the constructor, so overrides run before a derived constructor body.
        /// </summary>
        protected virtual void BindGameObjects(Transform rootTransform)
        {
            infoLabel = rootTransform.FindChildComponent<Text>("InfoText");

            infoLabelConcealer = new SimpleObjectConcealer(infoLabel.gameObject);
        }
    }
}
