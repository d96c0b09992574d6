/*
 * Presents one equipment item as a tile in the arsenal list. The tile owns an ArsenalItemInfoView
 * for name, icon, cost and level, a LeaseItemView for the lease crown and timer, and two sets of
 * active-state concealers. Update(EquipItemInfo) reloads the name, icon and lease data only when
 * the item id changes, then picks one of four display states from the arsenal model. A click on
 * the child "Button" is passed to every registered observer as SelectItem(CurrentItem). Destroy
 * detaches the lease view from its updater before the view itself is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public class ArsenalItemObject : ActivityStatesObject, IObservable<IArsenalItemObjectObserver>, IHierarchicalObject,
        ICloneable<ArsenalItemObject>
    {
        protected Transform transform;
        protected ArsenalItemInfoView view;
        protected Button button;

        /// <summary>
        /// Receives SelectItem on each click. AddObserver ignores duplicates, so each observer is
        /// notified at most once per click.
        /// </summary>
        protected List<IArsenalItemObjectObserver> observers = new List<IArsenalItemObjectObserver>();
        /// <summary>
        /// Two alternative concealer sets; SetObjectConcealers installs one of them as the base
        /// class's active set, depending on whether the lease view found a lease item.
        /// </summary>
        private SimpleObjectConcealer[] normalItemsConcealers;
        private SimpleObjectConcealer[] leaseItemsConcealers;

        private LeaseItemView leaseView = new LeaseItemView();
        private LeaseItemDetector leaseItemDetector = new LeaseItemDetector();

        /// <summary>
        /// The click lambda calls NotifyObservers, which reads CurrentItem at click time, so clicks
        /// before the first Update only log a warning. The lease view is registered with the
        /// arsenal view so that its timer gets ticked.
        /// </summary>
        public ArsenalItemObject(Transform transform) : base(transform)
        {
            view = new ArsenalItemInfoView(transform);
            transform.FindChildComponent<Button>("Button").onClick.AddListener(() => { NotifyObservers(); });

            this.transform = transform;

            BindGameObjects(transform);

            leaseView.SetUpdater(MainMenuApplication.Instance.View.ArsenalNewView);
        }

        public EquipItemInfo CurrentItem { get; private set; }

        public void Update(EquipItemInfo item)
        {
            if (item == null)
            {
                Debug.LogWarning("Item can not be null!");
                return;
            }

            // Repeating Update with the same id skips reloading the name, icon and lease data but
            // still recomputes the state below. A purchase or equip of the same item therefore
            // refreshes the tile cheaply.
            if (CurrentItem == null || CurrentItem.Id != item.Id)
            {
                CurrentItem = item;
                // Must run before SetObjectConcealers, which reads leaseView.CurrentItem to choose
                // between the normal and lease icon sets.
                leaseView.Init(item.Id);
                SetObjectConcealers();

                view.Name = LocalizationManager.instance.GetLocalizedValue(item.Name);

                view.DownloadIcon(item.Name, item.ResourceType);
            }

            // Locked items show Locked. Unlocked but unowned items show Unlocked with the craft
            // soft-currency cost. Owned items show their level, then Bought or Equipped.
            if (!MainMenuApplication.Instance.Model.ArsenalPanelModel.GetIsItemUnlocked(item))
            {
                view.SetState((int)ArsenalItemStates.Locked);
            }
            else
            {
                var itemPossession = MainMenuApplication.Instance.Model.ArsenalPanelModel.TryGetPossession(item);
                if (itemPossession == null)
                {
                    view.SetState((int)ArsenalItemStates.Unlocked);
                    view.Cost = item.CraftRecipe.SoftCurrency;
                }
                else
                {
                    view.Level = itemPossession.Level;

                    if (!MainMenuApplication.Instance.Model.ArsenalPanelModel.GetIsItemEquipped(item))
                    {
                        view.SetState((int)ArsenalItemStates.Bought);
                    }
                    else
                    {
                        view.SetState((int)ArsenalItemStates.Equipped);
                    }
                }
            }
        }

        #region IObservable<IArsenalItemObjectObserver> implementation

        public void AddObserver(IArsenalItemObjectObserver observer)
        {
            if (observers.Contains(observer))
            {
                return;
            }

            observers.Add(observer);
        }

        public void RemoveObserver(IArsenalItemObjectObserver observer)
        {
            observers.Remove(observer);
        }

        #endregion

        #region IHierarchicalObject implementation

        public int GetSiblingIndex()
        {
            return view.GetSiblingIndex();
        }

        public void SetParent(Transform parent)
        {
            view.SetParent(parent);
        }

        public void SetSiblingIndex(int index)
        {
            view.SetSiblingIndex(index);
        }

        /// <summary>
        /// The lease view is detached first so its updater stops ticking it once the view is gone.
        /// </summary>
        public void Destroy(float time = 0)
        {
            leaseView.SetUpdater(null);
            view.Destroy(time);
        }

        #endregion

        #region ICloneable implementation

        /// <summary>
        /// Instantiates a copy of the transform hierarchy and wraps it in a fresh object. The copy
        /// has no observers and no CurrentItem, so callers must register observers and call Update
        /// again.
        /// </summary>
        public ArsenalItemObject Clone()
        {
            return new ArsenalItemObject(GameObject.Instantiate<Transform>(transform));
        }

        #endregion

        public int GetViewState()
        {
            return view.GetCurrentState();
        }

        /// <summary>
        /// Per-tick hook that forwards to the lease view, which drives the lease timer label.
        /// </summary>
        public void Update()
        {
            leaseView.Update();
        }

        /// <summary>
        /// While Active, SetState(1) is applied with the old set still installed. The set is then
        /// swapped and the saved state is re-applied, so the chosen set matches the current state.
        /// </summary>
        private void SetObjectConcealers()
        {
            if (state == ActivityState.Active)
            {
                SetState(1);
            }

            if (leaseView.CurrentItem == null)
            {
                activeObjectsConcealers = normalItemsConcealers;
            }
            else
            {
                activeObjectsConcealers = leaseItemsConcealers;
            }

            SetState((int)state);
        }

        private void DisableObjectsConcealers(params IObjectConcealer[] objectsConcealers)
        {
            for (int i = 0; i < objectsConcealers.Length; ++i)
            {
                objectsConcealers[i].Hide();
            }
        }

        /// <summary>
        /// Builds one concealer for the normal icon and one for the lease icon and hides both.
        /// Neither icon shows until SetObjectConcealers installs a set and a state is applied.
        /// </summary>
        protected override void InitActiveObjectsConcealers(Transform transform)
        {
            normalItemsConcealers = new SimpleObjectConcealer[1]
            {
                new SimpleObjectConcealer(transform.Find("IconActive").gameObject)
            };

            leaseItemsConcealers = new SimpleObjectConcealer[1]
            {
                new SimpleObjectConcealer(transform.Find("IconActiveLease").gameObject)
            };

            DisableObjectsConcealers(normalItemsConcealers);
            DisableObjectsConcealers(leaseItemsConcealers);
        }

        /// <summary>
        /// No objects are tied to the inactive state.
        /// </summary>
        protected override void InitNotActiveObjectsConcealers(Transform transform)
        {
        }

        private void NotifyObservers()
        {
            if (CurrentItem == null)
            {
                Debug.LogWarning("currentItem == null");
                return;
            }

            for (var i = 0; i < observers.Count; ++i)
            {
                observers[i].SelectItem(CurrentItem);
            }
        }

        /// <summary>
        /// The crown object and the timer label belong to the lease view, which shows and updates
        /// them for leased items.
        /// </summary>
        private void BindGameObjects(Transform transform)
        {
            leaseView.AddActivityObjects(new IObjectConcealer[]
            {
                new SimpleObjectConcealer(transform.Find("Crown").gameObject)
            });

            leaseView.BindTimerText(transform.FindChildComponent<Text>("TimerLabel"));
        }
    }
}
