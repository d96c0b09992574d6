/*
 * Match statistics window for mobile, opened and closed by taps. Awake takes the "MatchInfo"
 * button as the show trigger and a Button on the CanvasGroup's object as the hide trigger, adding
 * either Button if it is missing. Show and Hide each stop any running fade before starting their
 * own, so only one fade runs at a time. Team info for teams 1 and 2 is refreshed on every frame in
 * which the window is at all visible. canvasGroup and updateTeamInfo come from StatsWindow.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    public sealed class StatsWindowMobile : StatsWindow
    {
        /// <summary>
        /// Handle of the fade coroutine currently running, or null when none is running.
        /// </summary>
        private Coroutine transitionCoroutine;
        
        public Button showButton { get; set; }
        public Button hideButton { get; set; }

        protected override void Awake()
        {
            base.Awake();
            
            showButton = transform.Find("MatchInfo").GetComponent<Button>();
            if (showButton == null)
            {
                showButton = transform.Find("MatchInfo").gameObject.AddComponent<Button>();
            }

            // Tapping the open window itself closes it.
            hideButton = canvasGroup.GetComponent<Button>();
            if (hideButton == null)
            {
                hideButton = canvasGroup.gameObject.AddComponent<Button>();
            }
            
            showButton.onClick.AddListener(Show);
            hideButton.onClick.AddListener(Hide);
        }

        void Update()
        {
            if (canvasGroup.alpha != 0.0f)
            {
                updateTeamInfo(this, 1ul);
                updateTeamInfo(this, 2ul);
            }
        }

        private void Show()
        {
            StopTransitionCoroutine();
            transitionCoroutine = StartCoroutine(ShowStats());
        }

        private void Hide()
        {
            StopTransitionCoroutine();
            transitionCoroutine = StartCoroutine(HideStats());
        }

        private void StopTransitionCoroutine()
        {
            if (transitionCoroutine != null)
            {
                StopCoroutine(transitionCoroutine);
                transitionCoroutine = null;
            }
        }

        private IEnumerator HideStats()
        {
            do
            {
                // At 7 per second, a fade from full opacity takes about 0.14 s; the window stops
                // taking input only once alpha reaches 0.
                canvasGroup.alpha = Mathf.Max(canvasGroup.alpha - 7.0f * Time.unscaledDeltaTime, 0.0f);
                yield return null;
            } while (canvasGroup.alpha != 0.0f);

            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        private IEnumerator ShowStats()
        {
            do
            {
                // At 13 per second, a fade from 0 takes about 0.08 s; the window accepts input
                // only once it is fully opaque.
                canvasGroup.alpha = Mathf.Min(canvasGroup.alpha + 13.0f * Time.unscaledDeltaTime, 1.0f);
                yield return null;
            } while (canvasGroup.alpha != 1.0f);

            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }
    }
}
