/*
 * Shows a reload progress bar for the local avatar. While the avatar's reloading state is Default,
 * Begin or Fire, it tracks reloadingEndTime. When that end time changes, it records the current
 * local time as the start, and progress is elapsed time divided by total time. Any other state
 * resets the progress to 0. Alpha fades in over the first 20 % of the reload, stays full until 62
 * %, then fades to 0 at 100 %.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    public class ReloadIndicator : MonoBehaviour
    {
        const float HideSpeed = 1.0f;
        /// <summary>
        /// Examples: a progress of 0.1 gives alpha 0.1 / 0.2 = 0.5, and 0.81 gives 0.19 / 0.38 =
        /// 0.5.
        /// </summary>
        const float HideThreshold1 = 0.2f;
        const float HideThreshold2 = 0.62f;

        private CanvasGroup canvasGroup;
        private Image progressImage;
        private int reloadStartTime;
        private int reloadEndTime;
        private float reloadPercent;

        private Player.AvatarDescription avatarDescription = null;

        void Awake()
        {
            canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0.0f;
            progressImage = transform.Find("Progress").GetComponent<Image>();
        }

        void Update()
        {
            // Without a local avatar nothing is updated, so the bar keeps whatever it showed last.
            if (GameMatch.instance.localAvatarID == 0)
            {
                return;
            }

            if (avatarDescription == null)
            {
                avatarDescription = GameMatch.instance.GetAvatarManager().LocalAvatarDescription;
            }

            if (avatarDescription.reloadingState == Common.Game.Reloading.State.Default ||
                avatarDescription.reloadingState == Common.Game.Reloading.State.Begin ||
                avatarDescription.reloadingState == Common.Game.Reloading.State.Fire)
            {
                // A new end time marks a new reload; its start is the local time of the first
                // frame it is seen here, not a time taken from the avatar.
                if (reloadEndTime != avatarDescription.reloadingEndTime)
                {
                    reloadStartTime = GameMatch.instance.localTime;
                    reloadEndTime = avatarDescription.reloadingEndTime;
                }
                // When start equals end, for example both still 0, the division is skipped and the
                // previous reloadPercent is kept.
                if (reloadStartTime != reloadEndTime)
                {
                    // Example: start 1000, end 3000, local time 2500 gives 1500 / 2000 = 0.75.
                    reloadPercent = (float)(GameMatch.instance.localTime - reloadStartTime) / (reloadEndTime - reloadStartTime);
                }
            }
            else
            {
                reloadStartTime = 0;
                reloadEndTime = 0;
                reloadPercent = 0.0f;
            }

            if (reloadPercent < HideThreshold1)
            {
                canvasGroup.alpha = reloadPercent / HideThreshold1;
            }
            else if (reloadPercent < HideThreshold2)
            {
                canvasGroup.alpha = 1.0f;
            }
            else
            {
                canvasGroup.alpha = (1.0f - reloadPercent) / (1.0f - HideThreshold2);
            }
            progressImage.fillAmount = reloadPercent;
        }
    }
}
