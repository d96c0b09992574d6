/*
 * Drives one arsenal item card: the constructor binds Text labels, an icon and four concealers
 * from fixed child paths, then callers fill Name, Level, Cost and the icon and choose a state
 * through SetState. Each Set*State method records the state and shows or hides the level label,
 * equipped label, cost object and locked image. Level and the state methods share the level field,
 * so the level label appears only when Bought or Equipped is set while level is nonzero. Clone
 * duplicates the scene object and wraps it in a fresh view.
 */
using GameClient.Resources;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    /// <summary>
    /// Visual card for one arsenal item, switched between Locked, Unlocked, Bought and Equipped.
    /// </summary>
    public class ArsenalItemInfoView : HierarchicalObject, IMultiStateObject, ICloneable<ArsenalItemInfoView>
    {
        /// <summary>
        /// Holds the enum's zero value until a state method runs, and nothing touches the
        /// concealers before then.
        /// </summary>
        protected ArsenalItemStates state;

        protected Text nameLabel;
        protected Text levelLabel;
        protected Text costLabel;

        protected DownloadableIcon itemIcon;

        /// <summary>
        /// Each concealer wraps one child GameObject and is driven only by the state methods and
        /// the Level setter.
        /// </summary>
        protected IObjectConcealer levelLabelConcealer;
        protected IObjectConcealer equippedLabelConcealer;
        protected IObjectConcealer costObjectConcealer;
        protected IObjectConcealer lockedImageConcealer;

        /// <summary>
        /// Both start at zero in every new view, including clones, whatever text the copied labels
        /// carry.
        /// </summary>
        private int level;
        private int cost;

        public ArsenalItemInfoView(Transform transform)
            : base(transform)
        {
            // Runs before any property can be used, because the properties and state methods
            // dereference the bound fields.
            BindGameObjects();
        }

        public string Name
        {
            get { return nameLabel.text; }
            set { nameLabel.text = value; }
        }

        /// <summary>
        /// Forwards to the bound icon, which does the loading for the given name and resource type.
        /// </summary>
        public void DownloadIcon(string name, ResourceType resourceType)
        {
            itemIcon.DownloadIcon(name, resourceType);
        }

        /// <summary>
        /// Level 0 hides the label and keeps its old text; later Bought or Equipped states show it
        /// only for nonzero levels.
        /// </summary>
        public int Level
        {
            get { return level; }
            set
            {
                // Setting a nonzero level only rewrites the text and never shows the label, so a
                // caller must set Bought or Equipped again afterwards for it to appear.
                level = value;

                if (level == 0)
                {
                    levelLabelConcealer.Hide();
                }
                else
                {
                    // For a value of 3 the text becomes the localized word for Level and 3 inside
                    // parentheses, with a space between them.
                    levelLabel.text = string.Format("({0} {1})",
                        LocalizationManager.instance.GetLocalizedValue("Level"), value.ToString());
                }
            }
        }

        public int Cost
        {
            get { return cost; }
            set
            {
                cost = value;

                // The text updates even while the cost object is hidden, so it is already correct
                // when Unlocked shows it.
                costLabel.text = value.ToString();
            }
        }

        public int StatesAmount()
        {
            // Counts the members of ArsenalItemStates, so it matches the four cases in SetState
            // only while the enum keeps those members.
            return System.Enum.GetValues(typeof(ArsenalItemStates)).Length;
        }

        public int GetCurrentState()
        {
            // Returns the enum's int value, the same numbering SetState accepts.
            return (int) state;
        }

        /// <summary>
        /// Takes an int for IMultiStateObject; unknown values only log, and both label visibility
        /// and state stay unchanged.
        /// </summary>
        public void SetState(int state)
        {
            // Each case compares against the enum's int value, so a caller can pass
            // GetCurrentState back unchanged.
            switch (state)
            {
                case (int)ArsenalItemStates.Locked:
                    SetLockedState();
                    break;

                case (int)ArsenalItemStates.Unlocked:
                    SetUnlockedState();
                    break;

                case (int)ArsenalItemStates.Bought:
                    SetBoughtState();
                    break;

                case (int)ArsenalItemStates.Equipped:
                    SetEquippedState();
                    break;

                default:
                    Debug.LogWarning("ArsenalItemInfoView has not state: " + state);
                    break;
            }
        }

        /// <summary>
        /// Each state sets all four concealers, so states can change in any order without
        /// leftovers.
        /// </summary>
        protected virtual void SetLockedState()
        {
            state = ArsenalItemStates.Locked;
            levelLabelConcealer.Hide();
            costObjectConcealer.Hide();
            equippedLabelConcealer.Hide();
            lockedImageConcealer.Show();
        }

        protected virtual void SetUnlockedState()
        {
            state = ArsenalItemStates.Unlocked;
            levelLabelConcealer.Hide();
            equippedLabelConcealer.Hide();
            lockedImageConcealer.Hide();
            costObjectConcealer.Show();
        }

        protected virtual void SetBoughtState()
        {
            state = ArsenalItemStates.Bought;
            // At level 0 the label is left as it is, which keeps it hidden after Locked, Unlocked
            // or the Level setter hid it.
            if (level != 0)
            {
                levelLabelConcealer.Show();
            }
            equippedLabelConcealer.Hide();
            lockedImageConcealer.Hide();
            costObjectConcealer.Hide();
        }

        protected virtual void SetEquippedState()
        {
            state = ArsenalItemStates.Equipped;
            if (level != 0)
            {
                levelLabelConcealer.Show();
            }
            equippedLabelConcealer.Show();
            lockedImageConcealer.Hide();
            costObjectConcealer.Hide();
        }

        /// <summary>
        /// Child paths must match the prefab; a missing child throws here in the constructor.
        /// </summary>
        protected void BindGameObjects()
        {
            // The level text is a child of the name text, so it sits inside that object in the
            // hierarchy.
            nameLabel = transform.FindChildComponent<Text>("NameAndLevel/NameText");
            levelLabel = transform.FindChildComponent<Text>("NameAndLevel/NameText/LevelText");
            costLabel = transform.FindChildComponent<Text>("CostObject/CostText");
            itemIcon = transform.FindChildComponent<DownloadableIcon>("IconFillZone/Icon");

            // Level uses the already-bound label's GameObject; the other three concealers look up
            // their objects directly under the root.
            levelLabelConcealer = new SimpleObjectConcealer(levelLabel.gameObject);
            equippedLabelConcealer = new SimpleObjectConcealer(transform.Find("EquippedText").gameObject);
            costObjectConcealer = new SimpleObjectConcealer(transform.Find("CostObject").gameObject);
            lockedImageConcealer = new SimpleObjectConcealer(transform.Find("LockedImage").gameObject);
        }

        #region ICloneable implementation

        /// <summary>
        /// Instantiates a copy of the scene object, so the clone binds to its own children.
        /// </summary>
        public ArsenalItemInfoView Clone()
        {
            // The copy keeps the visibility and label text of the original, but its new view
            // records no state and zero level and cost.
            return new ArsenalItemInfoView(GameObject.Instantiate<Transform>(transform));
        }

        #endregion
    }
}
