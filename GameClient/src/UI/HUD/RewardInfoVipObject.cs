/*
 * Extends the reward block with a button that plays a rewarded video ad. SetState dims the block's
 * active objects to half opacity unless the state is Active. Show hides the ad button and, when
 * the state is NotActive and a "rewardedVideo" ad is ready, scales the button in at the same delay
 * as the experience count-up. Clicking the button shows the ad; its result callback hides the
 * button, switches the state to Active, and calls onAdFinished only when the ad was watched to the
 * end.
 */
using System;
using GameClient.Managers;
using GameClient.Network;
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.Advertisements;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    /// <summary>
    /// Is a representation of the reward block used in the level finished window with the second button to fetch money after viewing an advertisement
    /// </summary>
	public sealed class RewardInfoVipObject : RewardInfoObject
	{
        /// <summary>
        /// Ad complete callback
        /// </summary>
	    public Action onAdFinished { get; set; }

        private Button playAdvertisementButton;
        private Animation advertisementButtonAnim;
        private CanvasGroup advertisementButtonCanvasGroup;
        private CanvasGroup activeObjectsCanvasGroup;
        private ActivityState state;

        public override void Init(string headerText, int currencyAmount, int experienceAmount)
        {
            base.Init(headerText, currencyAmount, experienceAmount);
        }

        public void SetState(ActivityState state)
        {
            // Active shows the block at full opacity; any other state shows it at 0.5.
            activeObjectsCanvasGroup.alpha = state == ActivityState.Active ? 1f : 0.5f;
            this.state = state;
        }

        public override void Show()
        {
            base.Show();

            // Every Show starts with the ad button invisible and not receiving clicks; it can
            // appear only through the delayed animation below.
            advertisementButtonCanvasGroup.alpha = 0f;
            advertisementButtonCanvasGroup.blocksRaycasts = false;
            if (state == ActivityState.NotActive && Advertisement.IsReady("rewardedVideo")) {
                InvokeDelayed(() => advertisementButtonAnim.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.PlayNow), xpTextAnimDelay);
            }
        }

        protected override void Awake()
        {
            base.Awake();

            playAdvertisementButton = transform.FindChildComponent<Button>("PlayAdvertisementButton");
            advertisementButtonCanvasGroup = playAdvertisementButton.GetComponent<CanvasGroup>();
            advertisementButtonAnim = playAdvertisementButton.GetComponent<Animation>();
            activeObjectsCanvasGroup = transform.FindChildComponent<CanvasGroup>("ActiveObjects");

            playAdvertisementButton.onClick.AddListener(() =>
            {
                var options = new ShowOptions();
                // The gamer id is the profile's UserId followed by "-1".
                options.gamerSid = LobbyNet.instance.CurrentProfile.UserId + "-" + 1;
                // This runs for every ad result: the button is hidden and the state becomes Active
                // whether the ad finished or not, but the reward callback fires only on Finished.
                options.resultCallback = result =>
                {
                    advertisementButtonAnim.PlayQueued(CommonAnimations.HideCanvasGroupScale.ToString(), QueueMode.PlayNow);
                    SetState(ActivityState.Active);

                    if (result == ShowResult.Finished && onAdFinished != null)
                    {
                        onAdFinished();
                    }
                };
                // Readiness is checked again at click time; if the ad is not ready, the click is
                // only logged and the button stays.
                if (Advertisement.IsReady("rewardedVideo"))
                {
                    ClientMonitor.logger.Log(Common.Debug.LogTag.GUI, "Advertisement is ready and requested");
                    Advertisement.Show("rewardedVideo", options);
                }
                else
                {
                    ClientMonitor.logger.Log(Common.Debug.LogTag.GUI, "Advertisement isn't ready (OnShowButtonClick)");
                }
            });
        }
    }
}
