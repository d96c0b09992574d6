/*
 * Runs the arsenal screen. It wires three category filter controllers, an items list and a
 * detailed item view into an observer chain, and it exchanges MainMenuInfo messages with other
 * main-menu views through a mediator. Init must be called before use: it builds the filters, then
 * the list that subscribes to them, then the detail view that subscribes to the list. Show and
 * Hide report the activity change through the mediator, and incoming messages can hide the screen
 * or open it on a given category or item. It also relays Update ticks once per second, and it
 * stays subscribed to its own updater only while it has observers.
 */
using System.Collections.Generic;
using Common;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public class ArsenalNew : HiddenObject, IUpdatable, IObservable<IUpdatable>, IColleague<MainMenuInfo>
    {
        /// <summary>
        /// Seconds that must accumulate in Update before observers are ticked.
        /// </summary>
        private const float TIMER_UPDATE_INTERVAL = 1.0f;

        private IMediator<MainMenuInfo> mediator;
        private CategoryFiltersController primaryWeapons;
        private CategoryFiltersController clothes;
        private CategoryFiltersController consumables;
        private ItemsList itemsList;
        private DetailedItemView detailedItemView;
        private IObservable<IUpdatable> updater;
        private MainMenuInfo info;
        private Button closeButton;
        /// <summary>
        /// Seconds accumulated since the last tick.
        /// </summary>
        private float time;

        private List<IUpdatable> observers = new List<IUpdatable>();

        /// <summary>
        /// Hiding here also sends NotActive through the mediator, because Hide calls
        /// SendActivityChanged.
        /// </summary>
        public ArsenalNew(Transform transform, IMediator<MainMenuInfo> mediator) : base(transform)
        {
            this.mediator = mediator;
            Hide();
        }

        /// <summary>
        /// Refreshes the list, then the detail view. With null, the list is updated with null and
        /// the detail view re-renders its current item, so a general user-data change refreshes
        /// what is on screen. Requires Init.
        /// </summary>
        public void RefreshUserInfo(EquipItemInfo changedItem = null)
        {
            itemsList.Update(changedItem);

            if (changedItem == null)
            {
                changedItem = detailedItemView.CurrentItem;
            }

            detailedItemView.Update(changedItem);
        }

        public override void Show()
        {
            base.Show();

            SendActivityChanged(ActivityState.Active);
        }

        public override void Hide()
        {
            base.Hide();

            SendActivityChanged(ActivityState.NotActive);
        }

        #region IColleague implementation

        /// <summary>
        /// Steps run in order: activity, then equipment preview, then the battle button. A message
        /// that both reports another view as active and has arsenalButtonClicked ends with the
        /// screen shown, because the preview step runs after the hide.
        /// </summary>
        public void Notify(MainMenuInfo info)
        {
            ProcessActivityInfo(info.activityInfo);
            ProcessEquipmentPreviewInfo(info.equipmentPreviewInfo);

            if (info.toBattleButtonClicked)
            {
                Hide();
            }
        }

        #endregion

        /// <summary>
        /// Each Create step subscribes to objects made by the step before it, so this order must be
        /// kept.
        /// </summary>
        public void Init()
        {
            SetUpdater(MainMenuApplication.Instance);

            CreateFilters();
            CreateItemsList();
            CreateDetailedItemView();

            transform.FindChildComponent<Button>("CloseButton").onClick.AddListener(Hide);
        }

        /// <summary>
        /// Does nothing without a mediator. Otherwise it marks stateChanged, stores the new state
        /// on the info field, and sends it with this view as the sender.
        /// </summary>
        private void SendActivityChanged(ActivityState state)
        {
            if (mediator == null)
            {
                return;
            }

            info.activityInfo.stateChanged = true;
            info.activityInfo.state = state;
            mediator.Send(info, this);
        }

        /// <summary>
        /// Hides the screen when a message reports a change to any state other than NotActive, for
        /// example another panel becoming Active.
        /// </summary>
        private void ProcessActivityInfo(ActivityInfo info)
        {
            if (!info.stateChanged || info.state == ActivityState.NotActive)
            {
                return;
            }

            Hide();
        }

        /// <summary>
        /// arsenalButtonClicked takes precedence over itemSelected. Opening from the button
        /// switches the list to SelectEquipped and opens the primary weapon category.
        /// </summary>
        private void ProcessEquipmentPreviewInfo(EquipmentPreviewInfo info)
        {
            if (info.arsenalButtonClicked)
            {
                Show();

                itemsList.Mode = ItemsListMode.SelectEquipped;

                primaryWeapons.SelectCategory(ItemCategory.PrimaryWeapon);
            }
            else if (info.itemSelected != null)
            {
                Show();

                SelectItem(info.itemSelected);
            }
        }

        /// <summary>
        /// Sets SelectCustom mode and the target item. Only the primary weapon branch also calls
        /// itemsList.SelectItem directly; armor and grenade slots just select their category. Any
        /// other slot leaves categories unchanged, but the mode and target are still set.
        /// </summary>
        private void SelectItem(EquipItemInfo item)
        {
            itemsList.Mode = ItemsListMode.SelectCustom;
            itemsList.CustomItemToChoose = item;
            switch (item.Slot)
            {
                case EquipmentSlot.PrimaryWeapon:
                    primaryWeapons.SelectCategory(ItemCategory.PrimaryWeapon);
                    itemsList.SelectItem(item);
                    break;

                case EquipmentSlot.Head:
                case EquipmentSlot.Body:
                case EquipmentSlot.Legs:
                    clothes.SelectCategory(ItemCategory.Armor);
                    break;

                case EquipmentSlot.Gren1:
                case EquipmentSlot.Gren2:
                    consumables.SelectCategory(ItemCategory.Consumables);
                    break;
            }
        }

        /// <summary>
        /// The scene's filter container is cloned twice under the same parent, with
        /// worldPositionStays false so the copies keep their local layout. Each controller observes
        /// the other two, so they can react when another category is selected. All three share one
        /// navigation label.
        /// </summary>
        private void CreateFilters()
        {
            Transform primaryWeaponsFiltersContainer = transform.Find("FiltersViewPort/Content/FiltersContainer");
            Transform clothesFiltersContainer = GameObject.Instantiate<Transform>(primaryWeaponsFiltersContainer);
            clothesFiltersContainer.transform.SetParent(primaryWeaponsFiltersContainer.parent, false);
            Transform consumablesFiltersContainer = GameObject.Instantiate<Transform>(primaryWeaponsFiltersContainer);
            consumablesFiltersContainer.transform.SetParent(primaryWeaponsFiltersContainer.parent, false);

            primaryWeapons = new CategoryFiltersController(primaryWeaponsFiltersContainer,
                primaryWeaponsFiltersContainer.Find("Filter"));
            clothes = new CategoryFiltersController(clothesFiltersContainer, clothesFiltersContainer.Find("Filter"));
            consumables = new CategoryFiltersController(consumablesFiltersContainer,
                consumablesFiltersContainer.Find("Filter"));

            primaryWeapons.SetMainCategory(ItemCategory.PrimaryWeapon);
            primaryWeapons.AddSubCategories(ItemCategory.Shotgun, ItemCategory.AssaultRifle,
                ItemCategory.SubmachineGun, ItemCategory.SniperRifle);

            clothes.SetMainCategory(ItemCategory.Armor);
            clothes.AddSubCategories(ItemCategory.HeadEquipment, ItemCategory.BodyEquipment, ItemCategory.LegsEquipment);

            consumables.SetMainCategory(ItemCategory.Consumables);
            consumables.AddSubCategories(ItemCategory.Grenades);

            primaryWeapons.AddObserver(clothes);
            primaryWeapons.AddObserver(consumables);
            clothes.AddObserver(primaryWeapons);
            clothes.AddObserver(consumables);
            consumables.AddObserver(clothes);
            consumables.AddObserver(primaryWeapons);

            Text navigationLabel = transform.FindChildComponent<Text>("FilterNavigationText");
            primaryWeapons.SetNavigationLabel(navigationLabel);
            clothes.SetNavigationLabel(navigationLabel);
            consumables.SetNavigationLabel(navigationLabel);
        }

        /// <summary>
        /// Every filter controller notifies the list, so a category change in any of them reaches
        /// it.
        /// </summary>
        private void CreateItemsList()
        {
            itemsList = new ItemsList(transform.Find("ItemsListViewPort/Content"));

            primaryWeapons.AddObserver(itemsList);
            clothes.AddObserver(itemsList);
            consumables.AddObserver(itemsList);
        }

        private void CreateDetailedItemView()
        {
            detailedItemView = new DetailedItemView(transform.Find("DetailedItemView"));

            itemsList.AddObserver(detailedItemView);
        }

        #region IUpdatable implementation

        /// <summary>
        /// With 0.3 s frames, time goes 0.3, 0.6, 0.9, 1.2; the tick fires on the fourth frame and
        /// time resets to 0, dropping the 0.2 overshoot. The comparison is strict, so exactly 1.0
        /// does not tick.
        /// </summary>
        public void Update()
        {
            time += Time.deltaTime;

            if (time > TIMER_UPDATE_INTERVAL)
            {
                UpdateUpdatables();

                time = 0;
            }
        }

        #endregion

        #region IObservable<IUpdatable> implementation

        /// <summary>
        /// Detaches from the previous updater before replacing it, and subscribes to the new one
        /// only if observers already exist.
        /// </summary>
        public void SetUpdater(IObservable<IUpdatable> updater)
        {
            if (this.updater != null)
            {
                this.updater.RemoveObserver(this);
            }

            this.updater = updater;

            if (observers.Count != 0)
            {
                updater.AddObserver(this);
            }
        }

        /// <summary>
        /// Ignores duplicates and null. The first observer added (count becomes 1) subscribes this
        /// relay to the updater, so an empty relay receives no ticks.
        /// </summary>
        public void AddObserver(IUpdatable observer)
        {
            if (observers.Contains(observer))
            {
                return;
            }

            if (observer == null)
            {
                return;
            }

            observers.Add(observer);

            if (updater == null)
            {
                return;
            }

            if (observers.Count == 1)
            {
                updater.AddObserver(this);
            }
        }

        /// <summary>
        /// Removing the last observer unsubscribes this relay from the updater.
        /// </summary>
        public void RemoveObserver(IUpdatable observer)
        {
            if (observer == null)
            {
                return;
            }

            observers.Remove(observer);

            if (updater == null)
            {
                return;
            }

            if (observers.Count == 0)
            {
                updater.RemoveObserver(this);
            }
        }

        private void UpdateUpdatables()
        {
            for (int i = 0; i < observers.Count; ++i)
            {
                observers[i].Update();
            }
        }

        #endregion
    }
}
