/*
 * Drives a rewarded-ad window in the main menu as a small state machine. The open button, found
 * outside this panel, moves the window to the offer screen; a finished ad moves it to the award
 * screen; tapping open plays a chest animation and leads to the closing screen. SetWindowState
 * picks the labels, images and single window-button action for each state. Open and Close fade the
 * window and backdrop through one shared coroutine handle. After the chest animation, the profile
 * is polled a few times until hard currency rises, and the mediator, once set, hears each open and
 * close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Advertisements;
using UnityEngine.UI;
using Common;
using GameClient.Audio;
using GameClient.Network;

namespace GameClient.UI.MainMenu.Views
{
    public sealed class AdsPanelView : MonoBehaviour, IColleague<MainMenuInfo>
    {
        /// <summary>
        /// Screens of the window; closed fades it out, and the other three choose what
        /// SetWindowState shows.
        /// </summary>
        enum WindowState
        {
            closed,
            adNotViewed,
            adViewed,
            chestOpened
        }


        /// <summary>
        /// Seconds a full fade takes; both fade coroutines derive their speed from this, so any
        /// starting alpha reaches its end in the same time.
        /// </summary>
        public float animTime = 0.2f;

        float openButtonUpdateElapsedTime;
        /// <summary>
        /// Handle of the running fade, kept so Open and Close can stop it before starting the
        /// opposite one; otherwise two fades would fight over the same alpha values.
        /// </summary>
        Coroutine windowCoroutine;
        IMediator<MainMenuInfo> mediator;
        MainMenuInfo info;

        Image blackScreenImage;
        SelectableItemHandler blackScreenButton;
        Button openButton;
        CanvasGroup windowCanvasGroup;
        CanvasGroup openButtonCanvasGroup;
        Image chestOpenedImage;
        Image chestClosedImage;
        Button windowButton;
        Text windowHeaderLabel;
        Text windowButtonLabel;
        Image playImage;

        Animation openChestAnim;

        /// <summary>
        /// Seconds between profile polls after the chest opens; with five checks allowed, polling
        /// lasts at most about ten seconds.
        /// </summary>
        const float TIME_BEETWEEN_AWARD_CHECK = 2.0f;
        const float TIME_BEENWEEN_ADS_AVAILABILITY_CHECK = 5.0f;
        const int MAX_AWARD_CHECKS_COUNT = 5;

        bool lastAdsAccessibilityState;

        public void SetMediator(IMediator<MainMenuInfo> mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Binding must come first, because the listener and SetOpenButtonState use the references
        /// found there; the open button then starts hidden and not clickable.
        /// </summary>
        void Awake()
        {
            BindGameObjects();
            BindInteractiveComponents();
            SetOpenButtonState();
        }

        public void Open()
        {
            if(windowCoroutine != null)
            {
                StopCoroutine(windowCoroutine);
            }

            windowCoroutine = StartCoroutine(OpenIEnumerator());
            SendActivityChanged(ActivityState.Active);
        }

        public void Close()
        {
            if(windowCoroutine != null)
            {
                StopCoroutine(windowCoroutine);
            }

            windowCoroutine = StartCoroutine(CloseIEnumerator());
            SendActivityChanged(ActivityState.NotActive);
        }

        public void Notify(MainMenuInfo info)
        {

        }

        /// <summary>
        /// Does nothing until SetMediator has been called; otherwise it marks the stored info as
        /// changed with the new state and sends it with this view as sender.
        /// </summary>
        void SendActivityChanged(ActivityState state)
        {
            if (mediator == null)
                return;

            info.activityInfo.stateChanged = true;
            info.activityInfo.state = state;

            mediator.Send(info, this);
        }

        void BindGameObjects()
        {
            blackScreenImage = transform.FindChildComponent<Image>("BlackScreenButton*");
            blackScreenButton = transform.FindChildComponent<SelectableItemHandler>("BlackScreenButton*");
            // The open button lives under the MainMenuView found in the scene, not under this
            // panel, so a MainMenuView must exist when Awake runs or this lookup fails.
            openButton = UnityEngine.Object.FindObjectOfType<MainMenuView>().transform.FindChildComponent<Button>("AdsPanelOpenButton*");
            windowCanvasGroup = transform.FindChildComponent<CanvasGroup>("Window*");
            openButtonCanvasGroup = openButton.GetComponent<CanvasGroup>();
            chestOpenedImage = transform.FindChildComponent<Image>("Window*/ChestOpenedImage*");
            chestClosedImage = transform.FindChildComponent<Image>("Window*/ChestClosedImage*");
            windowButton = transform.FindChildComponent<Button>("Window*/Button*");
            windowHeaderLabel = transform.FindChildComponent<Text>("Window*/HeaderText*");
            windowButtonLabel = transform.FindChildComponent<Text>("Window*/Button*/Text*");
            playImage = transform.FindChildComponent<Image>("Window*/Button*/PlayImage*");
            openChestAnim = chestOpenedImage.GetComponent<Animation>();
        }

        void BindInteractiveComponents()
        {
            openButton.onClick.AddListener(() => SetWindowState(WindowState.adNotViewed));                  //open window from button
        }

        void SetOpenButtonState()
        {
            openButtonCanvasGroup.alpha = 0;
            openButtonCanvasGroup.blocksRaycasts = false;
        }

        IEnumerator OpenIEnumerator()
        {
            // The backdrop catches raycasts from the start of the fade, so taps behind the window
            // are blocked while it appears.
            blackScreenImage.raycastTarget = true;

            // Speed comes from the remaining distance, so the fade always takes animTime: from
            // alpha 0 with animTime 0.2 the speed is 5 per second, about 0.083 per frame at 60
            // fps, so about 12 frames; from 0.5 the speed is 2.5 and the time is the same. At
            // alpha 1 the speed is 0 and the loop ends at once.
            float deltaAlpha = 1 - windowCanvasGroup.alpha;
            float speed = deltaAlpha / animTime;

            // The loop stops before a step would reach 1, and the lines after it snap to the exact
            // end values; the backdrop alpha is half the window alpha, ending at 128 of 255.
            while ((deltaAlpha = Time.deltaTime * speed) + windowCanvasGroup.alpha < 1) 
            {
                windowCanvasGroup.alpha += deltaAlpha;
                openButtonCanvasGroup.alpha = 1 - windowCanvasGroup.alpha;
                blackScreenImage.color = new Color(0, 0, 0, windowCanvasGroup.alpha / 2);
                yield return null;
            }

            windowCanvasGroup.alpha = 1;
            blackScreenImage.color = new Color32(0, 0, 0, 128);
            windowCanvasGroup.blocksRaycasts = true;
        }

        IEnumerator CloseIEnumerator()
        {
            // Ad readiness is read once when closing starts and decides whether the open button
            // fades in alongside the window.
            bool isReady = false;
            isReady = Advertisement.IsReady("rewardedVideo");

            float deltaAlpha = windowCanvasGroup.alpha;
            float speed = deltaAlpha / animTime;

            // Mirror of the open loop: speed comes from the current alpha, so closing also takes
            // animTime, and the final values are set after the loop.
            while (windowCanvasGroup.alpha - (deltaAlpha = Time.deltaTime * speed) > 0)
            {
                windowCanvasGroup.alpha -= deltaAlpha;

                if (isReady)
                {
                    openButtonCanvasGroup.alpha = 1 - windowCanvasGroup.alpha;              //only if the ad is ready smoothly open button too
                }

                blackScreenImage.color = new Color(0, 0, 0, windowCanvasGroup.alpha / 2);
                yield return null;
            }

            windowCanvasGroup.alpha = 0;
            windowCanvasGroup.blocksRaycasts = false;
            // At the end, SetOpenButtonState hides the open button and makes it unclickable again,
            // and the backdrop is cleared and stops catching raycasts.
            SetOpenButtonState();
            blackScreenImage.color = Color.clear;
            blackScreenImage.raycastTarget = false;
        }

        /// <summary>
        /// Every state first hides the open button; closed only fades out, while the others call
        /// Open, which restarts the fade and finishes at once if the window is already fully shown.
        /// reseivedCurrencyAmount is read only by the adViewed screen.
        /// </summary>
        void SetWindowState(WindowState state, int reseivedCurrencyAmount = 0)
        {
            SetOpenButtonState();
            if (state == WindowState.closed)
            {
                Close();
                return;
            }

            Open();
            // The play icon must be set before the label line, because the label is shown exactly
            // when the icon is not active and enabled; so only the offer screen shows the icon
            // instead of text.
            playImage.gameObject.SetActive(state == WindowState.adNotViewed);
            windowButtonLabel.enabled = !playImage.isActiveAndEnabled;
            // Exactly one chest image is visible: the opened one on the last screen, the closed
            // one on the other two.
            chestOpenedImage.enabled = state == WindowState.chestOpened;
            chestClosedImage.enabled = !chestOpenedImage.enabled;

            switch (state)
            {
                case WindowState.adNotViewed:                                               //first screen with offer to watch ads
                    {
                        windowHeaderLabel.text = LocalizationManager.instance.GetLocalizedValue("WatchToGetReward");
                        windowButtonLabel.text = "";
                        blackScreenButton.OnPointerDownCallback = Close;
                        SetWindowButtonListener(() =>                                       //Watch button listener
                        {
                            ShowOptions options = new ShowOptions();
                            // The gamer id sent with the ad is the current user id followed by
                            // "-0".
                            options.gamerSid = LobbyNet.instance.CurrentProfile.UserId + "-" + 0;
                            // Only a finished view advances to the award screen, passing the award
                            // amount from the model; any other result leaves the offer screen as
                            // it is.
                            options.resultCallback = result =>
                            {
                                if (result == ShowResult.Finished)
                                {
                                    SetWindowState(WindowState.adViewed, MainMenuApplication.Instance.Model.AdsPanelModel.AwardAmount);
                                }
                            };

                            // Readiness is checked again at click time; if the ad is not ready,
                            // the click only logs and the window stays.
                            if (Advertisement.IsReady("rewardedVideo"))
                            {
                                ClientMonitor.logger.Log(Common.Debug.LogTag.Client, "Advertisement is ready and requested");
                                Advertisement.Show("rewardedVideo", options);
                            }
                            else
                            {
                                ClientMonitor.logger.Log(Common.Debug.LogTag.Client, "Advertisement isn't ready (OnShowButtonClick)");
                            }
                        });
                    }
                    break;

                case WindowState.adViewed:                                                      //second screen with info about awarded coins and offer to open chest
                    {
                        windowHeaderLabel.text = string.Format(LocalizationManager.instance.GetLocalizedValue("YouGetXGold"), reseivedCurrencyAmount.ToString());
                        windowButtonLabel.text = LocalizationManager.instance.GetLocalizedValue("Open");
                        // On the award screen, a backdrop tap acts as the window button itself, so
                        // it also opens the chest instead of closing.
                        blackScreenButton.OnPointerDownCallback = windowButton.onClick.Invoke;
                        SetWindowButtonListener(() =>                                           //Open button listener
                        {
                            // The lock view stays enabled until the chest coroutine has waited out
                            // the clip, holding back other menu input during the animation.
                            MainMenuApplication.Instance.View.LockView.Enable();                //ad chest opened
                            SetWindowState(WindowState.chestOpened);
                            PlayOpenChestAnimation();
                        });
                    }
                    break;

                case WindowState.chestOpened:                                                   //third screen with thanks about view ad
                    {
                        blackScreenButton.OnPointerDownCallback = Close;
                        windowHeaderLabel.text = LocalizationManager.instance.GetLocalizedValue("RewardReceived");
                        windowButtonLabel.text = LocalizationManager.instance.GetLocalizedValue("Great");
                        SetWindowButtonListener(() => SetWindowState(WindowState.closed));  //close button listener
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Removing all listeners first keeps one action per state on the shared button; without
        /// it, every earlier state's action would run too.
        /// </summary>
        void SetWindowButtonListener(Action callback)
        {
            windowButton.onClick.RemoveAllListeners();
            windowButton.onClick.AddListener(() => callback());                             //set window button action accroding to window state
        }

        void PlayOpenChestAnimation()
        {
            StartCoroutine(OpenChestAnimationIEnumerator());
        }

        IEnumerator OpenChestAnimationIEnumerator()
        {
            // The clip is rewound and played at once, and the wait uses its own timer of the clip
            // length rather than the Animation state.
            openChestAnim["AdsChestOpenAnimation"].time = 0f;
            float clipLength = openChestAnim["AdsChestOpenAnimation"].length;
            float time = 0f;
            openChestAnim.PlayQueued("AdsChestOpenAnimation", QueueMode.PlayNow);
            while ((time += Time.deltaTime) < clipLength)
            {
                yield return null;
            }
            //chest is opened

            int checksCount = 0;
            MainMenuApplication.Instance.View.LockView.Disable();

            // Each pass reads the currency before its request and compares it inside the response
            // callback. A rise sets checksCount to the limit, so the loop ends after the current
            // wait. A new request goes out every two seconds whether or not the earlier reply
            // arrived, for at most five passes.
            while (checksCount < MAX_AWARD_CHECKS_COUNT)
            {
                checksCount++;
                int oldHardCurrencyAmount = (int)MainMenuApplication.Instance.Model.UserInfoModel.HardCurrency;
                ClientMonitor.logger.Log(Common.Debug.LogTag.Client, "RequestProfile...");
                LobbyNet.instance.RequestProfile(() =>
                {
                    MainMenuApplication.Instance.Controller.UserInfoController.RefreshUserInfo();
                    int newHardCurrencyAmount = (int)MainMenuApplication.Instance.Model.UserInfoModel.HardCurrency;
                    ClientMonitor.logger.Log(Common.Debug.LogTag.Client, "ProfileRequested: " +
                        "old hard currency value = " + oldHardCurrencyAmount + ", new hard currency value = " + newHardCurrencyAmount);

                    if (oldHardCurrencyAmount < newHardCurrencyAmount)
                    {
                        ClientMonitor.logger.Log(Common.Debug.LogTag.Client, "UpdateProfile...");
                        checksCount = MAX_AWARD_CHECKS_COUNT;
                        return;
                    }
                    ClientMonitor.logger.Log(Common.Debug.LogTag.Client, "will try request profile..,");
                });

                yield return new WaitForSeconds(TIME_BEETWEEN_AWARD_CHECK);
            }
        }
    }
}
