/*
 * A reward block that shows a header, counters for currency and experience, a currency icon and a
 * level progress bar, each brought in with staggered animations. Init sets the header, stores the
 * amounts and resets both counters to "+0". Show plays the block's own show clip and starts
 * delayed coroutines in order: currency icon, currency count-up, level progress bar, then
 * experience count-up. When ShowLevelUpWindow is set, each level reported by the progress bar
 * opens a LevelUpWindow and pauses the fill until its OK button resumes it. Awake must run before
 * Init or Show, because it resolves the child components and computes the delays.
 */
using System.Collections;
using GameClient.Audio;
using GameClient.Managers;
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.Advertisements;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    [RequireComponent(typeof(Animation))]
    [RequireComponent(typeof(CanvasGroup))]
    public class RewardInfoObject : MonoBehaviour
    {
        /// <summary>
        /// Clip names on this object's Animation; their lengths drive ShowAnimLength,
        /// HideAnimLength and the first delay.
        /// </summary>
        private const string SHOW_ANIM_NAME = "ObjectShowAnimation";
        private const string HIDE_ANIM_NAME = "ObjectHideAnimation";

        protected Text headerText;
        protected AnimatedDigitsText currencyText;
        protected AnimatedDigitsText xpText;
        protected Image currencyImage;
        protected Animation objAnim;
        protected Animation currencyIconAnim;
        protected LevelProgressbarObject levelProgressbarObject;

        private CanvasGroup canvasGroup;
        /// <summary>
        /// Last level reported through the progress bar's onLevelSwitch; 0 until one is reported.
        /// </summary>
        private int receivedLevel = 0;
        private bool showLevelUpWindow = false;
        private LevelUpWindow levelUpWindow;

        protected int currencyAmount;
        protected int experienceAmount;
        protected float currencyIconAnimDelay;
        protected float currencyTextAnimDelay;
        protected float xpIconAnimDelay;
        protected float xpTextAnimDelay;

        public int LastReceivedLevel
        {
            get { return receivedLevel; }
        }

        /// <summary>
        /// Setting this to true after a level was already received opens the window at once for
        /// that level. ShowLevelProgressbar reads the flag when it runs, xpIconAnimDelay seconds
        /// after Show.
        /// </summary>
        public bool ShowLevelUpWindow
        {
            get { return showLevelUpWindow; }
            set
            {
                showLevelUpWindow = value;
                if (value && receivedLevel != 0)
                {
                    levelUpWindow.Show(receivedLevel);
                }
            }
        }

        public float ShowAnimLength
        {
            get { return objAnim[RewardInfoObject.SHOW_ANIM_NAME].length; }
        }

        public float HideAnimLength
        {
            get { return objAnim[RewardInfoObject.HIDE_ANIM_NAME].length; }
        }

        public virtual void Init(string headerText, int currencyAmount, int experienceAmount)
        {
            this.headerText.text = headerText;
            currencyText.Set("+", "0");
            xpText.Set("+", "0");

            this.currencyAmount = currencyAmount;
            this.experienceAmount = experienceAmount;
        }

        public virtual void Show()
        {
            // Cancels delayed actions still pending from an earlier Show, so calling Show again
            // restarts the sequence from the beginning.
            StopAllCoroutines();

            canvasGroup.blocksRaycasts = true;
            objAnim.PlayQueued(RewardInfoObject.SHOW_ANIM_NAME, QueueMode.PlayNow);
            // Both counters and the currency icon start fully transparent.
            xpText.Color = currencyText.Color = currencyImage.color = new Color32(255, 255, 255, 0);
            // Every delayed action is started now, so each delay counts from this Show call, not
            // from the previous action.
            InvokeDelayed(() => currencyIconAnim.PlayQueued(CommonAnimations.ShowGraphic.ToString(), QueueMode.PlayNow), currencyIconAnimDelay);
            InvokeDelayed(() => currencyText.PlayLerpTextAnimation(0, currencyAmount), currencyTextAnimDelay);
            InvokeDelayed(ShowLevelProgressbar, xpIconAnimDelay);
            InvokeDelayed(() => xpText.PlayLerpTextAnimation(0, experienceAmount), xpTextAnimDelay);
        }

        public void Hide()
        {
            canvasGroup.blocksRaycasts = false;
            objAnim.PlayQueued(RewardInfoObject.HIDE_ANIM_NAME, QueueMode.PlayNow);
            currencyText.Hide(true);
            xpText.Hide(true);
            currencyIconAnim.PlayQueued(CommonAnimations.HideGraphic.ToString(), QueueMode.PlayNow);
            levelProgressbarObject.Hide();
        }

        protected virtual void Awake()
        {
            headerText = transform.FindChildComponent<Text>("HeaderText");
            
            currencyText = transform.FindChildComponent<AnimatedDigitsText>("ActiveObjects/CurrencyText");
            currencyText.useSound = true;
            currencyText.soundType = MainMenuSoundNames.SoundType.ExpMenu;

            xpText = transform.FindChildComponent<AnimatedDigitsText>("ActiveObjects/ExperienceText");
            currencyIconAnim = transform.FindChildComponent<Animation>("ActiveObjects/SoftCurrencyIcon");
            levelProgressbarObject = transform.FindChildComponent<LevelProgressbarObject>("ActiveObjects/LevelProgressbarObject");
            levelUpWindow = new LevelUpWindow();
            // The level-up window is attached to the GUI canvas rather than to this block.
            levelUpWindow.SetParent(GuiManager.GuiCanvas.transform);
            
            currencyImage = currencyIconAnim.GetComponent<Image>();

            objAnim = GetComponent<Animation>();
            canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
            // This must come after objAnim and currencyIconAnim are assigned, because it reads
            // their clip lengths.
            GetAnimationsDelays();
        }

        public void InitLevelProgressbar(int startVal, int resultVal)
        {
            levelProgressbarObject.Init(startVal, resultVal);
        }

        private void ShowLevelProgressbar()
        {
            levelProgressbarObject.PlayShowAnim();
            levelProgressbarObject.PlayFillAnimation();
            if (showLevelUpWindow)
            {
                // Each level reached opens the window and pauses the fill; OK resumes it, so a
                // gain of several levels steps through them one at a time.
                levelUpWindow.onOkButtonClick = levelProgressbarObject.ContinueFillAnimation;
                levelProgressbarObject.onLevelSwitch = receivedLevel =>
                {
                    this.receivedLevel = receivedLevel;
                    levelUpWindow.Show(receivedLevel);
                    levelProgressbarObject.PauseFillAnimation();
                }; 
            }
            else
            {
                levelUpWindow.onOkButtonClick = null;
                // In this mode the level is only recorded and OK does nothing.
                levelProgressbarObject.onLevelSwitch = receivedLevel =>
                {
                    this.receivedLevel = receivedLevel;
                };
            }
        }

        private void GetAnimationsDelays()
        {
            // Example: a 0.5 s block show clip and a 0.3 s icon clip give delays of 0.5, 0.8, 1.1
            // and 1.4 s.
            float iconAnimLength = currencyIconAnim[CommonAnimations.ShowGraphic.ToString()].length;
            currencyIconAnimDelay = objAnim[RewardInfoObject.SHOW_ANIM_NAME].length;
            currencyTextAnimDelay = currencyIconAnimDelay + iconAnimLength;
            xpIconAnimDelay = currencyTextAnimDelay + iconAnimLength;
            xpTextAnimDelay = xpIconAnimDelay + iconAnimLength;
        }

        protected void InvokeDelayed(System.Action action, float delayTime)
        {
            StartCoroutine(InvokeDelayedIEnumerator(action, delayTime));
        }

        protected void LerpText(Text text, int startValue, int endValue, float speedMultiplier)
        {
            StartCoroutine(LerpTextIEnumerator(text, startValue, endValue, speedMultiplier));
        }

        private IEnumerator InvokeDelayedIEnumerator(System.Action action, float delayTime)
        {
            yield return new WaitForSeconds(delayTime);
            // Every delayed action plays the RewardSwoosh UI sound just before it runs.
            AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.RewardSwoosh));
            action();
        }

        /// <summary>
        /// Each frame, the value moves by Time.unscaledDeltaTime * speedMultiplier of the remaining
        /// distance to endValue. For example, with a step of 0.1, going from 0 to 100 gives 10, 19,
        /// 27.1 and so on. The loop stops as soon as the rounded value equals endValue, instead of
        /// waiting for the float to reach it exactly.
        /// </summary>
        private IEnumerator LerpTextIEnumerator(Text text, int startValue, int endValue, float speedMultiplier)
        {
            float currentValue = startValue;
            int roundedValue;

            while (currentValue != (float)endValue)
            {
                currentValue = Mathf.Lerp(currentValue, (float)endValue, Time.unscaledDeltaTime * speedMultiplier);
                roundedValue = Mathf.RoundToInt(currentValue);

                text.text = roundedValue.ToString();
                if (roundedValue == endValue)
                {
                    yield break;
                }

                yield return new WaitForEndOfFrame();
            }

            // Reached only if the loop never runs, which happens when startValue already equals
            // endValue.
            text.text = endValue.ToString();
        }
    }
}
