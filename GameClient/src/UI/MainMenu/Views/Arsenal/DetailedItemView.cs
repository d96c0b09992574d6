/*
 * Fills the detailed panel for one selected arsenal item: its name, equip state, level-based
 * stats, icon, craft or upgrade recipe, repair info, lease timer and lock notice. SelectItem looks
 * up whether the player owns the item and passes that possession, or its absence, to each
 * sub-view. Update runs the same path again when the changed item is the one on display. The
 * constructor builds every sub-view from fixed child paths under the root transform.
 */
using GameClient.UI.MainMenu.Views.Arsenal;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public class DetailedItemView : IArsenalItemObjectObserver
    {
        public DetailedItemView(Transform rootTransform)
        {
            BindGameObjects(rootTransform);
            // This runs after BindGameObjects, so the updater attaches to the bound lease view.
            // The instance from the field initializer has already been replaced by then.
            leaseItemView.SetUpdater(MainMenuApplication.Instance.View.ArsenalNewView);
        }

        public EquipItemInfo CurrentItem { get; private set; }

        public void SelectItem(EquipItemInfo item)
        {
            // Lease detection runs first because ShowRecipe reads leaseItemView.CurrentItem to
            // decide whether the recipes are hidden.
            leaseItemView.Init(item.Id);
            EquipItemPossession possession = MainMenuApplication.Instance.Model.ArsenalPanelModel.TryGetPossession(item);
            int itemLevel = GetItemLevel(possession);

            // CurrentItem must be set before ShowRecipe and ShowLockedItemInfo run, because both
            // read it rather than taking the item as an argument.
            CurrentItem = item;
            SetName(item.Name);
            equippedInfo.SetItem(possession);
            ShowStats(item, itemLevel);
            ShowItemView(item);
            ShowRecipe(possession);
            ShowRepairInfo(possession);
            ShowLockedItemInfo();
        }

        public void Update(EquipItemInfo changedItem)
        {
            if (changedItem == null || CurrentItem == null)
            {
                return;
            }

            // Items are matched by Id, so a new object for the displayed item refreshes the panel,
            // while changes to other items are ignored.
            if (CurrentItem.Id == changedItem.Id)
            {
                SelectItem(changedItem);
            }
        }

        private void SetName(string name)
        {
            nameLabel.text = LocalizationManager.instance.GetLocalizedValue(name);
        }

        private void ShowStats(EquipItemInfo item, int level)
        {
            var stats = GetItemStats(item, level);
            statsView.Show(stats, item.Slot);
        }

        private void ShowItemView(EquipItemInfo item)
        {
            // The 3D viewer is hidden here, and only the downloadable flat icon is shown for the
            // item.
            itemModelViewer.Hide();
            itemIconLoader.DownloadIcon(item);
        }

        private void ShowRepairInfo(EquipItemPossession item)
        {
            // Repair info is shown only for an owned item that the arsenal model reports as
            // unlocked; otherwise it is hidden.
            if (item == null || !MainMenuApplication.Instance.Model.ArsenalPanelModel.GetIsItemUnlocked(item))
            {
                repairView.Hide();
                return;
            }

            repairView.Show(item);
        }

        private void ShowRecipe(EquipItemPossession item)
        {
            bool hideRecipes = false;
            int arsenalGroup = MainMenuApplication.Instance.Model.UserInfoModel.ArsenalGroup;
            int playerLevel = MainMenuApplication.Instance.Model.UserInfoModel.UserLevel;
            // Recipes are hidden for lease items and for items above the player's arsenal group or
            // level. For example, a player in group 2 looking at a group 3 item sees neither
            // recipe, even if the item is owned.
            if (leaseItemView.CurrentItem != null
                || arsenalGroup < CurrentItem.ArsenalGroup
                || playerLevel < CurrentItem.LevelRequirement)
            {
                hideRecipes = true;
            }

            if (hideRecipes)
            {
                craftRecipeView.Hide();
                upgradeRecipeView.Hide();
            }
            else if (item == null)
            {
                // The item is not owned, so crafting is offered.
                craftRecipeView.Show(CurrentItem);
                upgradeRecipeView.Hide();
            }
            else
            {
                craftRecipeView.Hide();
                // The item is owned, so an upgrade is offered from its current possession.
                upgradeRecipeView.Show(item);
            }
        }

        private void ShowLockedItemInfo()
        {
            int arsenalGroup = MainMenuApplication.Instance.Model.UserInfoModel.ArsenalGroup;
            int playerLevel = MainMenuApplication.Instance.Model.UserInfoModel.UserLevel;
            // This is the same group and level test as in ShowRecipe. Keep the two in step so that
            // the lock notice and the hidden recipes agree.
            bool isLocked = arsenalGroup < CurrentItem.ArsenalGroup || CurrentItem.LevelRequirement > playerLevel;
            if (isLocked)
            {
                lockedItemInfoView.Init(CurrentItem.ArsenalGroup, CurrentItem.LevelRequirement);
                lockedItemInfoView.Show();
            }
            else
            {
                lockedItemInfoView.Hide();
            }
        }

        private EquipItemStats GetItemStats(EquipItemInfo item, int level)
        {
            // Level 0 is displayed with the level 1 stats.
            if (level == 0)
            {
                level = 1;
            }

            EquipItemStats dispStats;
            // A missing level is logged and returns default stats instead of throwing, so the
            // panel still renders.
            if (!item.Stats.TryGetValue(level, out dispStats))
            {
                ClientMonitor.logger.Log(
                    Common.Debug.LogTag.UI,
                    $"Item {item.Name} does not has display stats for the level {level}");
                return new EquipItemStats();
            }

            return dispStats;
        }

        private int GetItemLevel(EquipItemPossession item)
        {
            if (item == null)
            {
                // Items the player does not own display their level 1 stats.
                return 1;
            }

            return item.Level;
        }

        private void BindGameObjects(Transform rootTransform)
        {
            nameLabel = rootTransform.FindChildComponent<Text>("NameAndEquipInfo/NameText");
            equippedInfo = new EquippedInfoView(
                rootTransform.Find("NameAndEquipInfo/NameText/EquipInfoObject"));
            var weaponView = new WeaponStatsView(rootTransform.Find("WeaponStats"));
            var clothesView = new ClothesStatsView(rootTransform.Find("ClothesStats"));
            statsView = new StatsViewFacade(weaponView, clothesView);
            itemModelViewer = new HorizontalItems3DViewer(
                rootTransform.FindChildComponent<RawImage>("IconFillZone/3dIcon"));
            itemIconLoader = rootTransform.FindChildComponent<DownloadableIcon>("IconFillZone/Icon");
            upgradeRecipeView = new SoftCurrencyRecipeView(rootTransform.Find("UpgradeRecipe"));
            craftRecipeView = new CraftRecipeView(rootTransform.Find("CraftRecipe"));
            repairView = new RepairInfoView(rootTransform.Find("RepairInfo"));

            // This replaces the instance from the field initializer. The lease view is given the
            // crown as an activity object, the timer text and the rent button.
            leaseItemView = new LeaseItemViewButton();
            leaseItemView.AddActivityObjects(
                new SimpleObjectConcealer(
                    rootTransform.Find("NameAndEquipInfo/NameText/EquipInfoObject/LeaseCrown").gameObject));
            leaseItemView.BindTimerText(
                rootTransform.FindChildComponent<Text>("TimerText"));
            leaseItemView.SetButton(
                rootTransform.FindChildComponent<Button>("NameAndEquipInfo/NameText/EquipInfoObject/ToRentButton"));

            lockedItemInfoView = new LockedItemInfoView(rootTransform.Find("LockedItemInfo"));
            lockedItemInfoView.SetLockedLabelConcealer(new SimpleObjectConcealer(
                rootTransform.Find("NameAndEquipInfo/NameText/EquipInfoObject/LockedText").gameObject));
        }

        private IRecipeView upgradeRecipeView;
        private IRecipeView craftRecipeView;
        private IRepairInfoView repairView;
        private LockedItemInfoView lockedItemInfoView;

        private Text nameLabel;
        private EquippedInfoView equippedInfo;
        private StatsViewFacade statsView;
        private HorizontalItems3DViewer itemModelViewer;
        private DownloadableIcon itemIconLoader;
        
        private LeaseItemViewButton leaseItemView = new LeaseItemViewButton();
    }
}
