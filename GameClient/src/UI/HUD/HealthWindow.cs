/*
 * Displays the local avatar's hit points and armor as text, and hides them while the match is
 * finished, in replay mode, or while there is no local avatar. Awake resolves both labels and the
 * CanvasGroup, makes the window ignore input and starts it hidden. Update then either hides the
 * window or refreshes it through FillHealthInfo, which caches the local avatar description the
 * first time it is needed.
 */
using GameClient.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    [RequireComponent(typeof(CanvasGroup))]
    public sealed class HealthWindow : MonoBehaviour
    {
        private Text healthLabel;
        private Text armorLabel;
        private CanvasGroup canvasGroup;
        private bool isVisible;

        /// <summary>
        /// All visibility changes go through this setter so the flag and the CanvasGroup alpha stay
        /// in step: visible means alpha 1, hidden means alpha 0.
        /// </summary>
        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                isVisible = value;
                canvasGroup.alpha = value ? 1 : 0;
            }
        }

        /// <summary>
        /// Fetched on the first FillHealthInfo call and then reused; it is not fetched again.
        /// </summary>
        private GameClient.Player.AvatarDescription avatarDescription = null;

        private void Awake()
        {
            if ((healthLabel = transform.Find("HealthText").GetComponent<Text>()) == null)
            {
                throw new System.NullReferenceException(
                    string.Format("GameObject {0} can't find child object component Image at Armor",
                                  name)
                );
            }

            if ((armorLabel = transform.Find("ArmorText").GetComponent<Text>()) == null)
            {
                throw new System.NullReferenceException(
                    string.Format("GameObject {0} can't find child object component Image at Armor",
                                  name)
                );
            }

            if ((canvasGroup = GetComponent<CanvasGroup>()) == null)
            {
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            // The window never takes input and never blocks touches or clicks on controls beneath
            // it.
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            IsVisible = false;
        }

        private void Update()
        {
            // Any one of these three conditions hides the window; while they hold, the labels are
            // not updated.
            if (GameMatch.instance.IsFinished() ||
                GameMatch.instance.replayMode ||
                GameMatch.instance.localAvatarID == 0)
            {
                if (isVisible)
                {
                    IsVisible = false;
                    return;
                }
            }
            else
            {
                FillHealthInfo();
            }
        }

        private void FillHealthInfo()
        {
            if (avatarDescription == null)
            {
                avatarDescription = GameMatch.instance.GetAvatarManager().LocalAvatarDescription;
            }

            // The label strings are looked up in GuiManager.cachedText by the numeric hp and ap
            // values rather than formatted here.
            healthLabel.text = GuiManager.cachedText[avatarDescription.health.hp];
            armorLabel.text = GuiManager.cachedText[avatarDescription.health.ap];

            // The window is made visible only after both labels are filled, so its first visible
            // frame already shows current values.
            if (!isVisible)
            {
                IsVisible = true;
            }
        }
    }
}
