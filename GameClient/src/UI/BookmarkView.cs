/*
 * Turns a Toggle into a bookmark tab. A switch listener recolours the child label and, when
 * configured, plays TurnOn, TurnOff and Idle clips from the same object's Animation.
 * SetConfiguration rebuilds that listener, and RemoveAllListeners keeps it attached, so outside
 * handlers can be managed without losing the visual switch.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using GameClient.UI.MainMenu;

namespace GameClient.UI
{
    public class BookmarkView
    {
        /// <summary>
        /// These colours are read when the toggle switches, so a change applies from the next
        /// switch on.
        /// </summary>
        public Color32 EnabledLabelColor = new Color32(243, 187, 24, 255);
        public Color32 DisabledLabelColor = new Color32(22, 7, 7, 255);

        private Toggle toggle;
        private Text text;
        private Animation animation;
        private const string TURN_ON_ANIM_NAME = "TurnOn";
        private const string TURN_OFF_ANIM_NAME = "TurnOff";
        private const string IDLE_ANIM_NAME = "Idle";

        private UnityAction<bool> switchAction;

        public BookmarkView(Transform transform)
        {
            toggle = transform.GetComponent<Toggle>();
            text = transform.FindChildComponent<Text>("Text*");
            animation = transform.GetComponent<Animation>();

            // Installs the switch listener with every animation off, so only the label colour
            // changes.
            SetConfiguration(true, false, false, false);
        }

        public bool IsOn
        {
            get { return toggle.isOn; }
            set { toggle.isOn = value; }
        }

        public void AddListener(UnityAction<bool> action)
        {
            toggle.onValueChanged.AddListener(action);
        }
        public void RemoveListener(UnityAction<bool> action)
        {
            toggle.onValueChanged.RemoveListener(action);
        }
        /// <summary>
        /// The switch listener is re-added after clearing, so only handlers added from outside are
        /// dropped.
        /// </summary>
        public void RemoveAllListeners()
        {
            toggle.onValueChanged.RemoveAllListeners();
            toggle.onValueChanged.AddListener(switchAction);
        }

        public void SetConfiguration(bool switchColor, bool playTurnOnAnim, bool playTurnOffAnim, bool playIdleAnim)
        {
            // Removing the previous listener first keeps repeated calls from stacking handlers.
            if (switchAction != null)
            {
                toggle.onValueChanged.RemoveListener(switchAction);
            }

            // A requested clip that the Animation lacks is turned off with a warning, so the
            // listener never queues a missing clip.
            if (playTurnOnAnim && animation.GetClip(TURN_ON_ANIM_NAME) == null)
            {
                playTurnOnAnim = false;
                Debug.LogWarning("Animation doesn't contains clip with name 'TurnOn'. Playing switch animation will be disabled");
            }
            if (playTurnOffAnim && animation.GetClip(TURN_OFF_ANIM_NAME) == null)
            {
                playTurnOffAnim = false;
                Debug.LogWarning("Animation doesn't contains clip with name 'TurnOff'. Playing switch animation will be disabled");
            }
            if (playIdleAnim && animation.GetClip(IDLE_ANIM_NAME) == null)
            {
                playIdleAnim = false;
                Debug.LogWarning("Animation doesn't contains clip with name 'Idle'. Playing switch animation will be disabled");
            }

            // The lambda captures the checked flags, so changing them later needs another
            // SetConfiguration call.
            switchAction = isOn =>
            {
                if (isOn)
                {
                    text.color = EnabledLabelColor;
                    if (playTurnOnAnim)
                    {
                        // TurnOn waits for running clips to finish, while Idle, queued with
                        // PlayNow, starts at once rather than after TurnOn.
                        animation.PlayQueued(TURN_ON_ANIM_NAME, QueueMode.CompleteOthers);
                    }
                    if (playIdleAnim)
                    {
                        animation.PlayQueued(IDLE_ANIM_NAME, QueueMode.PlayNow);
                    }
                }
                else
                {
                    text.color = DisabledLabelColor;
                    if (playTurnOffAnim)
                    {
                        animation.PlayQueued(TURN_OFF_ANIM_NAME, QueueMode.CompleteOthers);
                    }
                }
            };
            toggle.onValueChanged.AddListener(switchAction);
        }
    }
}
