/*
 * Drives the settings window: fullscreen, music and sound mute toggles, two volume sliders, and
 * exit and account buttons, with the window opened and closed by legacy Animation clips. Awake
 * resolves the child controls and close handlers. Start loads current values from stored
 * preferences and the settings manager before binding change listeners, so those first assignments
 * do not echo back into the manager. User changes are pushed to the settings manager, and the
 * manager's fullscreen event flows back into the toggle. Each toggle's graphic is transparent
 * while on and opaque while off.
 */
using GameClient.Storage;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views
{
  public sealed class SettingsPanelView : MonoBehaviour
  {
    #region Fields

    private Toggle fullscreenToggle;
    private Toggle musicMuteToggle;
    private Toggle soundsMuteToggle;
    private Text fullscreenLabel;
    private Slider musicVolumeSlider;
    private Slider soundsVolumeSlider;
    private Button exitButton;
    private Animation anim;
    private Button settingsButton;
    private Button linkAccountButton;

    #endregion Fields

    #region Methods

    public void SetFullscreen(bool isOn)
    {
      // Setting isOn fires every bound listener, so after Start this also updates the label and
      // graphic and writes the value to the settings manager.
      fullscreenToggle.isOn = isOn;
    }

    private void Open()
    {
      // PlayNow starts the clip immediately rather than after clips already queued.
      anim.PlayQueued("SettingsOpen", QueueMode.PlayNow);
    }

    private void Close()
    {
      anim.PlayQueued("SettingsClose", QueueMode.PlayNow);
    }

    private void Init()
    {
      fullscreenToggle.isOn = PlayerPreferences.SettingsFullscreen;
      musicMuteToggle.isOn = Managers.UserSettingsManager.Instance.MusicVolumeMute;
      soundsMuteToggle.isOn = Managers.UserSettingsManager.Instance.SoundsVolumeMute;
      musicVolumeSlider.value = PlayerPreferences.SettingsMusicVolume;
      soundsVolumeSlider.value = PlayerPreferences.SettingsSoundsVolume;
      // The label names the action the toggle offers: when already fullscreen, it offers to
      // minimize.
      fullscreenLabel.text = fullscreenToggle.isOn ? LocalizationManager.instance.GetLocalizedValue("MinimizeWindow") :
                                    LocalizationManager.instance.GetLocalizedValue("ExpandWindow");
      // Subscribed here and removed in OnDestroy, so the manager stops calling into this view once
      // it is destroyed.
      Managers.UserSettingsManager.Instance.OnFullscreenSettingsChanged += UpdateFullscreenToggle;
      SetToggleBg(fullscreenToggle);
      SetToggleBg(musicMuteToggle);
      SetToggleBg(soundsMuteToggle);
      // The fullscreen row is hidden right after setup, though its toggle keeps its value and
      // listeners.
      fullscreenToggle.transform.parent.gameObject.SetActive(false);
    }
    #endregion Methods

    private void Awake()
    {
      BindGameObjects();
    }

    private void Start()
    {
      Init();
      BindInteractiveElements();
    }

    private void BindGameObjects()
    {
      fullscreenToggle = transform.FindChildComponent<Toggle>("Window*/Fullscreen*/FullscreenToggle*");
      musicMuteToggle = transform.FindChildComponent<Toggle>("Window*/MusicVolume*/MuteToggle*");
      soundsMuteToggle = transform.FindChildComponent<Toggle>("Window*/SoundsVolume*/MuteToggle*");
      fullscreenLabel = transform.FindChildComponent<Text>("Window*/Fullscreen*/FullscreenSettingsText*");
      musicVolumeSlider = transform.FindChildComponent<Slider>("Window*/MusicVolume*/VolumeSlider*");
      soundsVolumeSlider = transform.FindChildComponent<Slider>("Window*/SoundsVolume*/VolumeSlider*");
      exitButton = transform.FindChildComponent<Button>("Window*/Exit*/ExitButton*");
      // The open button lives outside this panel, on the top panel of the main menu application
      // found in the scene.
      settingsButton = FindObjectOfType<MainMenuApplication>().transform.FindChildComponent<Button>("TopPanel*/OptionsButton*");
      linkAccountButton = transform.FindChildComponent<Button>("Window*/Profile*/ProfileButton*");

      // A click on the panel's own Button or on the window's close button closes the window.
      GetComponent<Button>().onClick.AddListener(Close);
      transform.FindChildComponent<Button>("Window*/CloseButton/Button*").onClick.AddListener(Close);
      anim = GetComponent<Animation>();
    }

    private void BindInteractiveElements()
    {
      fullscreenToggle.onValueChanged.AddListener((isOn) => {
        Graphic graph = fullscreenToggle.targetGraphic;
        // The graphic is hidden (alpha 0) when fullscreen is on and shown (alpha 1) when off,
        // matching SetToggleBg.
        int alpha = 1;
        string label = LocalizationManager.instance.GetLocalizedValue("ExpandWindow");
        if (isOn)
        {
          alpha = 0;
          label = LocalizationManager.instance.GetLocalizedValue("MinimizeWindow");
        }
        graph.color = new Color(graph.color.r, graph.color.g, graph.color.b, alpha);
        fullscreenLabel.text = label;
      });
      // Kept as a named method so UpdateFullscreenToggle can detach and reattach it.
      fullscreenToggle.onValueChanged.AddListener(SetFullscreenSettings);
      musicMuteToggle.onValueChanged.AddListener((isOn) => {
        Graphic graph = musicMuteToggle.targetGraphic;
        Managers.UserSettingsManager.Instance.MusicVolumeMute = isOn;
        graph.color = new Color(graph.color.r, graph.color.g, graph.color.b, (float)(isOn ? 0 : 1));
      });
      soundsMuteToggle.onValueChanged.AddListener((isOn) => {
        Graphic graph = soundsMuteToggle.targetGraphic;
        Managers.UserSettingsManager.Instance.SoundsVolumeMute = isOn;
        graph.color = new Color(graph.color.r, graph.color.g, graph.color.b, (float)(isOn ? 0 : 1));
      });
      musicVolumeSlider.onValueChanged.AddListener((float value) => {
        Managers.UserSettingsManager.Instance.SetMusicVolume(value);
      });

      soundsVolumeSlider.onValueChanged.AddListener((float value) => {
        Managers.UserSettingsManager.Instance.SetSoundsVolume(value);
      });

      settingsButton.onClick.AddListener(Open);

      exitButton.onClick.AddListener(MainMenuApplication.Instance.CommonFunctions.SwitchQuitQuestion);

      linkAccountButton.onClick.AddListener(() => {
        // The account button needs the mobile user info view; any other view type throws instead
        // of opening.
        var userInfoView = MainMenuApplication.Instance.View.UserInfoView as UserInfoViewMobile;
        if (userInfoView == null)
        {
          throw new System.InvalidCastException("Invalid cast UserInfoView to UserInfoViewMobile");
        }
        userInfoView.Open(UserInfoViewMobile.WindowType.Profile);
        Close();
      });
    }
    private void SetFullscreenSettings(bool isOn)
    {
      Managers.UserSettingsManager.Instance.Fullscreen = isOn;
    }

    void UpdateFullscreenToggle(bool isFullscreen)
    {

      // With the write-back detached, an external fullscreen change updates the toggle, label and
      // graphic without being written to the manager again; the listener is restored right after.
      fullscreenToggle.onValueChanged.RemoveListener(SetFullscreenSettings);
      fullscreenToggle.isOn = isFullscreen;
      fullscreenToggle.onValueChanged.AddListener(SetFullscreenSettings);
      ClientMonitor.logger.Log(Common.Debug.LogTag.UI, "Update fullscreen toggle", 0);
    }

    private void OnDestroy()
    {
      Managers.UserSettingsManager.Instance.OnFullscreenSettingsChanged -= UpdateFullscreenToggle;
    }
    /// <summary>
    /// Applies the same rule as the toggle listeners (transparent when on, opaque when off) to set
    /// the initial state.
    /// </summary>
    void SetToggleBg(Toggle toggle)
    {
      Graphic graph = toggle.targetGraphic;
      graph.color = new Color(graph.color.r, graph.color.g, graph.color.b, (float)(toggle.isOn ? 0 : 1));
    }
  }
}
