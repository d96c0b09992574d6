/*
 * Shows the player's equipped items in five slots (weapon, head, body, legs, consumables) as a
 * prefab instance parented under the main menu application, and reports clicks through a mediator.
 * Show instantiates the prefab, binds its children into per-slot views and fills them from the
 * current loadout. Hide destroys the instance, and both refresh methods do nothing while no
 * instance exists. Notify hides the preview on a battle click and counts activities that block it.
 * Arsenal and slot clicks reuse the one info object, setting its equipmentPreviewInfo fields
 * before each send.
 */
namespace GameClient.UI.MainMenu.Views {
    using System;
    using System.Collections.Generic;
    using Common;
    using Common.Debug;
    using GameClient.Network;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Creates the equipped-items preview prefab on Show and destroys it on Hide; a non-null
    /// transform means the preview is visible.
    /// </summary>
    public sealed class EquipmentPreviewView : HierarchicalObject, IColleague<MainMenuInfo> {
        /// <summary>
        /// A missing prefab is only logged; construction still completes and the mediator is stored
        /// either way.
        /// </summary>
        public EquipmentPreviewView(IMediator<MainMenuInfo> mediator) {
            this.prefab = Resources.Load<Transform>("Prefabs/UI/MainMenu/EquipmentPreview");
            this.mediator = mediator;
            if (this.prefab == null) {
                Debug.LogError("EquipmentPreview prefab is missing!");
            }
        }

        public bool IsVisible {
            get { return this.transform != null; }
        }

        /// <summary>
        /// The early return keeps repeated calls from creating a second instance. The order
        /// matters: transform must exist before SetParent and BindGameObjects look up children, and
        /// LoadCurrentItems needs the slot views that BindGameObjects fills.
        /// </summary>
        public void Show() {
            if (this.transform != null) {
                return;
            }

            this.transform = Transform.Instantiate(this.prefab);
            this.SetParent(MainMenuApplication.Instance.transform);

            this.BindGameObjects();
            this.LoadCurrentItems();
        }

        /// <summary>
        /// Guarded so hiding an already hidden preview does nothing.
        /// </summary>
        public void Hide() {
            if (this.transform == null) {
                return;
            }

            this.Destroy(0f);
        }

        /// <summary>
        /// Activity info is handled first, so if the same message also carries a battle click, the
        /// preview ends up hidden even when the activity change called Show.
        /// </summary>
        public void Notify(MainMenuInfo info) {
            this.ProcessActivityInfo(info.activityInfo);

            if (info.toBattleButtonClicked) {
                this.Hide();
            }
        }

        /// <summary>
        /// Worked example: two activities report NotActive, so the count is 2. When the first
        /// reports another state the count drops to 1 and the preview stays hidden. When the second
        /// does, it drops to 0 and Show runs. Any state other than NotActive counts as becoming
        /// active, and messages without stateChanged are ignored.
        /// </summary>
        private void ProcessActivityInfo(ActivityInfo info) {
            if (!info.stateChanged) {
                return;
            }

            if (info.state == ActivityState.NotActive) {
                this.Hide();
                // Counts how many activities currently hide the preview; it reappears only when
                // every one of them has become active again.
                this.blockingObjectsAmount += 1;
                return;
            }

            // Clamped to 0 so an unpaired active notification cannot leave the count negative.
            if (--this.blockingObjectsAmount <= 0) {
                this.Show();
                this.blockingObjectsAmount = 0;
            }
        }

        /// <summary>
        /// Updates only the possession's own slot. A possession for a slot that has no bound view
        /// throws NotImplementedException from UpdateSlotPreview.
        /// </summary>
        public void RefreshUserInfo(EquipItemPossession possession) {
            if (this.transform == null) {
                return;
            }

            this.UpdateSlotPreview(possession);
        }

        /// <summary>
        /// Reloads all five slots from the current loadout. It does nothing while the preview is
        /// hidden.
        /// </summary>
        public void RefreshUserInfo() {
            if (this.transform == null) {
                return;
            }

            this.LoadCurrentItems();
        }

        /// <summary>
        /// Runs once per Show against the new instance, so listeners and concealers are attached to
        /// that instance only.
        /// </summary>
        private void BindGameObjects() {
            this.arsenalButton = this.transform.FindChildComponent<Button>("ArmoryButton");
            this.arsenalButton.onClick.AddListener(
                () => {
                    // The arsenal button sends a message with no selected item; slot clicks send a
                    // message with the item and the arsenal flag cleared.
                    this.info.equipmentPreviewInfo.itemSelected = null;
                    this.info.equipmentPreviewInfo.arsenalButtonClicked = true;
                    if (this.mediator != null) {
                        this.mediator.Send(this.info, this);
                    }
                });

            // The concealer is driven by the main menu application's updates rather than by this
            // class.
            var concealer = new AlphaRotateConcealer(this.transform.gameObject);
            concealer.SetUpdater(MainMenuApplication.Instance);
            // When the hide animation finishes, the instance is destroyed and transform becomes
            // null again.
            concealer.OnHiddenDown.AddListener(() => { this.Destroy(0f); });

            this.mainConcealer = concealer;

            // Cleared because Show rebinds against a fresh prefab instance each time it is called.
            this.views.Clear();
            this.views.Add(EquipmentSlot.Weapon, this.BindSlotView(this.transform.Find("Equipment/Weapon")));
            this.views.Add(EquipmentSlot.Head, this.BindSlotView(this.transform.Find("Equipment/Head")));
            this.views.Add(EquipmentSlot.Body, this.BindSlotView(this.transform.Find("Equipment/Body")));
            this.views.Add(EquipmentSlot.Legs, this.BindSlotView(this.transform.Find("Equipment/Legs")));
            this.views.Add(EquipmentSlot.Consumables, this.BindSlotView(this.transform.Find("Equipment/Consumables")));
        }

        /// <summary>
        /// The icon, name label and main button are looked up unconditionally. The additional
        /// button, repair info and amount label are optional and stay null when their child is
        /// absent, and the slot view checks each of these for null before using it.
        /// </summary>
        private EquipmentSlotView BindSlotView(Transform rootTransform) {
            var newView = new EquipmentSlotView();
            newView.IconLoader = rootTransform.FindChildComponent<DownloadableIcon>("IconFillZone/Icon");
            newView.NameLabel = rootTransform.FindChildComponent<Text>("NameText");
            newView.MainButton = rootTransform.GetComponent<Button>();

            var buttonTransform = rootTransform.Find("Button");
            if (buttonTransform != null) {
                newView.AdditionalButton = buttonTransform.GetComponent<Button>();
            }

            var repairInfoTransform = rootTransform.Find("RepairInfo");
            if (repairInfoTransform != null) {
                newView.RepairInfo = new ShortRepairInfoView(repairInfoTransform) { hideIfFullHealth = false };
            }

            var amountLabelTransform = rootTransform.Find("IconFillZone/Icon/Amount");
            if (amountLabelTransform != null) {
                newView.AmountLabel = amountLabelTransform.GetComponent<Text>();
            }

            return newView;
        }

        /// <summary>
        /// The loadout's Content is indexed directly, so an empty slot throws KeyNotFoundException.
        /// That exception is caught inside the loop, so one empty slot does not stop the later
        /// slots from loading.
        /// </summary>
        private void LoadCurrentItems() {
            var currentLoadout = LobbyNet.instance.CurrentProfile.CurrentLoadout;
            var items = MainMenuApplication.Instance.Model.ArsenalPanelModel.LeaseItemsListModel;
            // Tracks the slot being loaded so the catch block can name each slot missing from
            // the loadout.
            EquipmentSlot slot = EquipmentSlot.NotDef; //for exceptions need to save slot
            foreach (var nextSlot in new[] { EquipmentSlot.Weapon, EquipmentSlot.Head, EquipmentSlot.Body, EquipmentSlot.Legs, EquipmentSlot.Consumables }) {
                slot = nextSlot;
                try {
                    this.UpdateSlotPreview(currentLoadout.Content[slot]);
                }
                catch (KeyNotFoundException) {
                    // An empty consumables slot is treated as normal and is not logged.
                    if (slot != EquipmentSlot.Consumables) {
                        ClientMonitor.logger.Warning(LogTag.Items, "User does't have equipped item in slot: " + slot);
                    }
                }
            }
        }

        /// <summary>
        /// Init runs before the callbacks are set. Each callback captures this item, so a later
        /// click sends the possession shown at that moment.
        /// </summary>
        private void UpdateSlotPreview(EquipItemPossession item) {
            // Only the five slots bound in BindGameObjects are supported.
            if (!this.views.ContainsKey(item.Slot)) {
                throw new NotImplementedException(string.Format("Icon downloading for slot {0} doesn't implemented", item.Slot));
            }

            this.views[item.Slot].Init(item);
            this.views[item.Slot].SetMainButtonCallback(
                () => {
                    this.info.equipmentPreviewInfo.arsenalButtonClicked = false;
                    this.info.equipmentPreviewInfo.itemSelected = item;
                    if (this.mediator != null) {
                        this.mediator.Send(this.info, this);
                    }
                });

            // Only consumables and weapon get an additional-button action. The other slots keep no
            // additional callback after a fresh bind.
            switch (item.Slot) {
                case EquipmentSlot.Consumables:
                    this.views[item.Slot].SetAdditionalButtonCallback(() => { MainMenuApplication.Instance.CommonFunctions.OfferToBuyItem(item); });
                    break;

                case EquipmentSlot.Weapon: {
                    // At full health (100) the repair button is hidden; otherwise it offers to
                    // repair the item.
                    if (item.Health == 100) {
                        this.views[item.Slot].AdditionalButtonConcealer.Hide();
                    }
                    else {
                        this.views[item.Slot].SetAdditionalButtonCallback(() => { MainMenuApplication.Instance.CommonFunctions.OfferToRepairItem(item); });
                    }
                }
                    break;
            }
        }

        private IMediator<MainMenuInfo> mediator;

        private IObjectConcealer mainConcealer;

        private Transform prefab;

        /// <summary>
        /// Holds the UI references for one slot. The name and amount labels have private getters,
        /// so outside code can assign them but not read them back.
        /// </summary>
        private class EquipmentSlotView {
            public Text NameLabel { private get; set; }
            public Text AmountLabel { private get; set; }
            public ShortRepairInfoView RepairInfo { get; set; }
            public DownloadableIcon IconLoader { get; set; }

            public EquipItemPossession currentItem { get; private set; }

            /// <summary>
            /// Stays null unless an additional button was assigned, which happens only for slots
            /// whose prefab has a "Button" child.
            /// </summary>
            public IObjectConcealer AdditionalButtonConcealer { get; private set; }

            /// <summary>
            /// Write-only setters attach the click listener once, and the listener forwards to
            /// whichever callback is current, so callbacks can be swapped without re-adding
            /// listeners.
            /// </summary>
            public Button MainButton {
                set {
                    if (value == null) {
                        return;
                    }

                    value.onClick.AddListener(() => {
                        if (this.mainButtonCallback == null) {
                            return;
                        }

                        this.mainButtonCallback();
                    });
                }
            }

            public Button AdditionalButton {
                set {
                    if (value == null) {
                        return;
                    }

                    this.AdditionalButtonConcealer = new SimpleObjectConcealer(value.gameObject);
                    value.onClick.AddListener(() => {
                        if (this.additionalButtonCallback == null) {
                            return;
                        }

                        this.additionalButtonCallback();
                    });
                }
            }

            /// <summary>
            /// The item is stored before the null check, so currentItem can become null even though
            /// the visuals keep the previous item.
            /// </summary>
            public void Init(EquipItemPossession itemPossession) {
                this.currentItem = itemPossession;
                // A null item leaves the previous icon, name and labels unchanged.
                if (this.currentItem == null) {
                    return;
                }

                this.DownloadIcon();
                this.SetName();
                this.SetRepairInfo();
                this.SetAmountLabel();
            }

            public void SetMainButtonCallback(Action callback) {
                this.mainButtonCallback = callback;
            }

            public void SetAdditionalButtonCallback(Action callback) {
                this.additionalButtonCallback = callback;
            }

            private void DownloadIcon() {
                if (this.IconLoader == null) {
                    return;
                }

                this.IconLoader.DownloadIcon(this.currentItem);
            }

            private void SetName() {
                if (this.NameLabel == null) {
                    return;
                }

                if (this.currentItem.Amount == 0) {
                    this.NameLabel.text = string.Empty;
                }

                this.NameLabel.text = LocalizationManager.instance.GetLocalizedValue(this.currentItem.Name);
            }

            private void SetRepairInfo() {
                if (this.RepairInfo == null) {
                    return;
                }

                this.RepairInfo.Show(this.currentItem);
            }

            /// <summary>
            /// For an Amount of 3, the label reads "x3".
            /// </summary>
            private void SetAmountLabel() {
                if (this.AmountLabel == null) {
                    return;
                }

                this.AmountLabel.text = "x" + this.currentItem.Amount;
            }

            /// <summary>
            /// Both callbacks start as null, and the click listeners do nothing until a callback is
            /// set.
            /// </summary>
            private Action mainButtonCallback;
            private Action additionalButtonCallback;
        }

        private Button arsenalButton;

        /// <summary>
        /// The same object is reused for every Send; its preview fields are overwritten before each
        /// one.
        /// </summary>
        private MainMenuInfo info;

        /// <summary>
        /// Keyed by slot and rebuilt from the new instance on every Show.
        /// </summary>
        private Dictionary<EquipmentSlot, EquipmentSlotView> views = new Dictionary<EquipmentSlot, EquipmentSlotView>();
        /// <summary>
        /// Never goes below 0, because ProcessActivityInfo resets it to 0 whenever the decrement
        /// reaches or passes 0.
        /// </summary>
        private int blockingObjectsAmount;
    }
}
