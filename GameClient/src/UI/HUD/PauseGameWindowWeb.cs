/*
 * Drives a pause menu: a main panel with continue, main-menu, fullscreen and settings controls,
 * plus the inherited confirm window. BindGameObjects finds the controls. BindInteractiveComponents
 * then loads saved settings into them and wires each control to UserSettingsManager or
 * PlayerPreferences. Switch moves between closed, main panel and confirm window, keeping
 * GameMatch.pauseMode in step. The fullscreen button label follows UserSettingsManager's
 * fullscreen event, which is subscribed during binding and removed in OnDestroy.
 */
using Common.Debug;
using GameClient.Audio;
using GameClient.Managers;
using GameClient.Storage;
using GameClient.UI.MainMenu;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    internal class PauseGameWindowWeb : PauseGameWindow
    {
        private CanvasGroup mainCanvasGroup;
        private Button continueButton;
        private Button toMainMenuButton;
        private Button fullscreenButton;

        private Slider graphicsLevelSlider;
        private Slider resolutionSlider;
        private Slider mouseSensivitySliderX;
        private Slider mouseSensivitySliderY;

        private Toggle fullscreenToggle;
        private Toggle mouseInvertToggle;
        private Toggle vsyncToggle;

        private Text graphicsSliderText;
        private Text resolutionSliderText;
        private Text fullscreenButtonText;

        private Text mouseSensivityXSliderText;
        private Text mouseSensivityYSliderText;

        protected override void BindGameObjects()
        {
            base.BindGameObjects();
            // The main panel's canvas group is looked up from this object; every control is looked
            // up under pauseGameWindowTransform.
            mainCanvasGroup = transform.Find(@"PausePanel*/Main*").GetComponent<CanvasGroup>();

            continueButton = pauseGameWindowTransform.Find(@"Main*/ContinueButton*").GetComponent<Button>();
            toMainMenuButton = pauseGameWindowTransform.Find(@"Main*/ToMainMenuButton*").GetComponent<Button>();

            fullscreenButton = pauseGameWindowTransform.Find(@"Main*/FullscreenButton*").GetComponent<Button>();

            graphicsLevelSlider = pauseGameWindowTransform.Find(@"Main*/GraphicsLevelSlider*").GetComponent<Slider>();
            resolutionSlider = pauseGameWindowTransform.Find(@"Main*/ResolutionSlider*").GetComponent<Slider>();

            mouseSensivitySliderX = pauseGameWindowTransform.Find(@"Main*/MouseSensSliderX*").GetComponent<Slider>();
            mouseSensivitySliderY = pauseGameWindowTransform.Find(@"Main*/MouseSensSliderY*").GetComponent<Slider>();

            mouseInvertToggle = pauseGameWindowTransform.Find(@"Main*/MouseInvertToggle*/").GetComponent<Toggle>();
            vsyncToggle = pauseGameWindowTransform.Find(@"Main*/VSyncToggle*/").GetComponent<Toggle>();

            fullscreenToggle = pauseGameWindowTransform.Find(@"Main*/FullscreenToggle*").GetComponent<Toggle>();

            graphicsSliderText = pauseGameWindowTransform.Find(@"Main*/GraphicsLevelSlider*/HandleSlideArea*/Handle*/Text*").GetComponent<Text>();
            resolutionSliderText = pauseGameWindowTransform.Find(@"Main*/ResolutionSlider*/HandleSlideArea*/Handle*/Text*").GetComponent<Text>();

            mouseSensivityXSliderText = pauseGameWindowTransform.Find(@"Main*/MouseSensSliderX*/HandleSlideArea*/Handle*/Text*").GetComponent<Text>();
            mouseSensivityYSliderText = pauseGameWindowTransform.Find(@"Main*/MouseSensSliderY*/HandleSlideArea*/Handle*/Text*").GetComponent<Text>();

            fullscreenButtonText = pauseGameWindowTransform.Find(@"Main*/FullscreenButton*/Text*").GetComponent<Text>();
        }

        protected override void BindInteractiveComponents()
        {
            base.BindInteractiveComponents();
            continueButton.onClick.AddListener(() =>
            {
                SetCanvasGroupState(mainCanvasGroup, false);
                GameMatch.instance.pauseMode = false;
                AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
            });

            toMainMenuButton.onClick.AddListener(() =>
            {
                SetCanvasGroupState(mainCanvasGroup, false);
                SetCanvasGroupState(confirmWindowCanvasGroup, true);
                AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
            });

            // Slider steps map one to one onto QualitySettings.names, so the top step is the last
            // quality level.
            graphicsLevelSlider.maxValue = QualitySettings.names.Length-1;
            graphicsLevelSlider.onValueChanged.AddListener((qualityLevel) =>
            {
                // The label key is the quality name with spaces turned into underscores; e.g. "A
                // B" becomes "A_B".
                graphicsSliderText.text = LocalizationManager.instance.GetLocalizedValue(QualitySettings.names[(int)qualityLevel].ToString().Replace(" ", "_"));
            });

            // Order matters here. The label listener is added before the saved value is loaded, so
            // loading updates the label. The apply listener is added after, so loading does not
            // re-apply the setting. Setting Slider.value raises onValueChanged only when the value
            // actually changes.
            graphicsLevelSlider.value = PlayerPreferences.SettingsGraphics;
            graphicsLevelSlider.onValueChanged.AddListener((qualityLevel) =>
            {
                UserSettingsManager.Instance.SetGraphicsQualityLevel((int)qualityLevel);
            });

            resolutionSlider.onValueChanged.AddListener((resolution) =>
            {
                // Splits the slider range into thirds: with min 0 and max 3, values under 1 read
                // Low, values under 2 read Normal, and the rest read High.
                if (resolution < resolutionSlider.minValue + (resolutionSlider.maxValue - resolutionSlider.minValue) / 3)
                {
                    resolutionSliderText.text = LocalizationManager.instance.GetLocalizedValue("GraphicsLevelLow");
                }
                else if (resolution < resolutionSlider.maxValue - (resolutionSlider.maxValue - resolutionSlider.minValue) / 3)
                {
                    resolutionSliderText.text = LocalizationManager.instance.GetLocalizedValue("GraphicsLevelNormal");
                }
                else
                {
                    resolutionSliderText.text = LocalizationManager.instance.GetLocalizedValue("GraphicsLevelHigh");
                }
            });

            // Same order as the graphics slider: label listener, then the saved value, then the
            // apply listener.
            resolutionSlider.value = PlayerPreferences.SettingsResolution;
            resolutionSlider.onValueChanged.AddListener((resolution) =>
            {
                UserSettingsManager.Instance.SetResolution(resolution);
            });


            mouseSensivitySliderX.onValueChanged.AddListener((val) =>
            {
                // Shows the magnitude with two decimals, so -1.5 reads 1.50 and the sign is not
                // shown.
                mouseSensivityXSliderText.text = string.Format("{0} {1:0.00}", LocalizationManager.instance.GetLocalizedValue("X-Axis"), Math.Abs(val));
            });
            mouseSensivitySliderX.value = PlayerPreferences.SettingsSensitivityX;
            mouseSensivitySliderX.onValueChanged.AddListener((val) =>
            {
                UserSettingsManager.Instance.SetMouseSensitivityX(val);
            });

            mouseSensivitySliderY.onValueChanged.AddListener((val) =>
            {
                mouseSensivityYSliderText.text = string.Format("{0} {1:0.00}", LocalizationManager.instance.GetLocalizedValue("Y-Axis"), Math.Abs(val));
            });
            mouseSensivitySliderY.value = PlayerPreferences.SettingsSensitivityY;
            mouseSensivitySliderY.onValueChanged.AddListener((val) =>
            {
                UserSettingsManager.Instance.SetMouseSensitivityY(val);
            });

            mouseInvertToggle.isOn = UserSettingsManager.Instance.MouseInvert;
            mouseInvertToggle.onValueChanged.AddListener((isOn) =>
            {
                UserSettingsManager.Instance.MouseInvert = isOn;
                // Y sensitivity is sent again with the slider's current value right after
                // MouseInvert changes.
                UserSettingsManager.Instance.SetMouseSensitivityY(mouseSensivitySliderY.value);
                AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
            });

            vsyncToggle.isOn = UserSettingsManager.Instance.VSync;
            vsyncToggle.onValueChanged.AddListener((isOn) =>
            {
                UserSettingsManager.Instance.VSync = isOn;
                AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
            });

            fullscreenButton.onClick.AddListener(()=>
            {
                    AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
                    // Toggles against the actual screen state, not a stored flag.
                    UserSettingsManager.Instance.Fullscreen = !Screen.fullScreen;
            });

            // Paired with the removal in OnDestroy.
            UserSettingsManager.Instance.OnFullscreenSettingsChanged +=UpdateFullscreenLabel;
            fullscreenToggle.onValueChanged.AddListener((isOn) =>
            {
                PlayerPreferences.SettingsFullscreen = isOn;
                AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
            });
            // When fullscreen is saved but not active, the button handler is invoked to request
            // fullscreen. Setting the toggle may also run its listener, which writes the
            // preference and plays the click sound.
            if (PlayerPreferences.SettingsFullscreen)
            {
                fullscreenToggle.isOn = true;
                if (!Screen.fullScreen)
                {
                    fullscreenButton.onClick.Invoke();
                }
            }

            // No closes the confirm window and resumes the match rather than returning to the main
            // panel.
            confirmNoButton.onClick.AddListener(() =>
            {
                SetCanvasGroupState(confirmWindowCanvasGroup, false);
                GameMatch.instance.pauseMode = false;
                AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
            });
        }

        /// <summary>
        /// One call handles three states in priority order. An open confirm window closes as if No
        /// were pressed. An open main panel closes and unpauses. Otherwise the main panel opens and
        /// pauses, but only in game. E.g. after pressing the main-menu button, the first Switch
        /// closes the confirm window and unpauses, and the second reopens the panel.
        /// </summary>
        public override void Switch()
        {
            if (confirmWindowCanvasGroup.blocksRaycasts)
            {
                confirmNoButton.onClick.Invoke();
                return;
            }

            if (mainCanvasGroup.blocksRaycasts)
            {
                SetCanvasGroupState(mainCanvasGroup, false);
                GameMatch.instance.pauseMode = false;
                return;
            }

            if (InGame)
            {
                SetCanvasGroupState(mainCanvasGroup, true);
                GameMatch.instance.pauseMode = true;
            }
        }

        /// <summary>
        /// Hides the main panel if the game is left while it is open.
        /// </summary>
        private void Update()
        {
            if (mainCanvasGroup.blocksRaycasts && !InGame)
                SetCanvasGroupState(mainCanvasGroup, false);
        }

        private void OnDestroy()
        {
            UserSettingsManager.Instance.OnFullscreenSettingsChanged -= UpdateFullscreenLabel;
        }

        void UpdateFullscreenLabel(bool isFullscreen)
        {
            // The label names the action rather than the state: in fullscreen it offers
            // MinimizeWindow.
            if (isFullscreen)
            {
                fullscreenButtonText.text = LocalizationManager.instance.GetLocalizedValue("MinimizeWindow");
            }
            else
            {
                fullscreenButtonText.text = LocalizationManager.instance.GetLocalizedValue("ExpandWindow");
            }
            ClientMonitor.logger.Log(LogTag.DEBUG, "Update fullscreen label", 0ul);
        }
    }
}
