/*
 * Drives the lease part of the item panel. A detector turns an item id into lease info and the
 * player's lease possession. Activity objects such as the crown follow the lease info, and the
 * timer label follows the possession. While a possession exists, the view registers with an
 * optional observable updater, whose calls to Update refresh the remaining time until it runs out.
 * At that point the view unregisters itself.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    /// <summary>
    /// Responsible for items rent display and updates.
    /// </summary>
    public class LeaseItemView : IUpdatable
    {
        public LeaseEquipItemInfo CurrentItem => detector.ItemInfo;

        public LeaseEquipItemPossession CurrentPossession => detector.ItemPossession;
        
        public virtual void Init(ulong itemId)
        {
            // BindTimerText must have been called before Init, because both possession branches
            // below use timerConcealer.
            detector.Detect(itemId);

            if (detector.ItemInfo == null)
            {
                DisableActivityObjects();
            }
            else
            {
                EnableActivityObjects();
            }

            // When there is no possession, the timer is hidden and the view leaves the updater, so
            // the previous item's timer stops ticking.
            if (detector.ItemPossession == null)
            {
                timerConcealer.Hide();
                if (updater != null)
                {
                    updater.RemoveObserver(this);
                }

                return;
            }

            timerConcealer.Show();
            // The time is written once here, so the label is correct before the first tick from
            // the updater.
            Update();
            if (updater != null)
            {
                updater.AddObserver(this);
            }
        }

        /// <summary>
        /// Items that should be concealed only if item is rent.
        /// E.g. crown object.
        /// </summary>
        public void AddActivityObjects(params IObjectConcealer[] obj)
        {
            for (int i = 0; i < obj.Length; i++)
            {
                // Objects are appended, never replaced, so adding the same object twice makes it
                // toggled twice.
                activityObjects.Add(obj[i]);
            }
        }

        public void BindTimerText(Text label)
        {
            timerLabel = label;
            timerConcealer = new SimpleObjectConcealer(label.gameObject);
        }

        private void EnableActivityObjects()
        {
            for (int i = 0; i < activityObjects.Count; i++)
            {
                activityObjects[i].Show();
            }
        }

        private void DisableActivityObjects()
        {
            for (int i = 0; i < activityObjects.Count; i++)
            {
                activityObjects[i].Hide();
            }
        }

        public void SetUpdater(IObservable<IUpdatable> updater)
        {
            // The view detaches from the old updater first, so switching updaters does not leave
            // it registered with the old one.
            if (this.updater != null)
            {
                this.updater.RemoveObserver(this);
            }

            this.updater = updater;
            if (updater == null)
            {
                return;
            }

            // Only a possessed lease needs ticks, which matches the rule in Init.
            if (detector.ItemPossession != null)
            {
                updater.AddObserver(this);
            }
        }

        public void Update()
        {
            if (timerLabel == null)
            {
                ClientMonitor.logger.Trace(Common.Debug.LogTag.UI, "timerLabel == null, the time will not be updated");
                return;
            }

            if (detector.ItemPossession == null)
            {
                return;
            }

            // Once the time left is zero or less, the view stops listening and hides the timer,
            // but the text below is still written once with the final value.
            if(detector.ItemPossession.TimeLeft <= System.TimeSpan.Zero)
            {
                if (updater != null)
                {
                    updater.RemoveObserver(this);
                }
                timerConcealer.Hide();
            }

            timerLabel.text = MainMenuApplication.Instance.View.TimeSpanToString(detector.ItemPossession.TimeLeft);
        }

        protected List<IObjectConcealer> activityObjects = new List<IObjectConcealer>();
    
        protected Text timerLabel;
        protected IObjectConcealer timerConcealer;
        protected LeaseItemDetector detector = new LeaseItemDetector();

        /// <summary>
        /// May be null, in this case the represented item will not be updated automatically.
        /// </summary>
        protected IObservable<IUpdatable> updater;
    }
}
