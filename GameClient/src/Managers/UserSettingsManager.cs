/*
 * Applies the player's display, audio, quality and mouse settings to the engine, mixers and input,
 * and saves each value in PlayerPreferences. The constructor registers the single instance for
 * post-initialization and per-frame updates. PostInitialize fetches the three audio mixers and
 * then replays the stored preferences. The volume and mute setters need those mixers, so they rely
 * on PostInitialize having run. Update watches for fullscreen changes made outside these setters,
 * for example by the player or the window manager, then saves the new state and raises a callback.
 */
using System;
using GameClient.Audio;
using GameClient.Storage;
using GameClient.UI;
using UnityEngine;
using UnityEngine.Audio;

namespace GameClient.Managers
{
    public sealed class UserSettingsManager : IPostInitializator, IUpdater
    {
        public static UserSettingsManager Instance;

        public bool Fullscreen
        {
            set
            {
                // Turning fullscreen on uses the display's current resolution. Turning it off only
                // clears the fullscreen flag. Update sees the change on a later frame and raises
                // OnFullscreenSettingsChanged.
                if (value)
                    Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, true);
                else
                    Screen.fullScreen = false;
                PlayerPreferences.SettingsFullscreen = value;
            }
        }

        /// <summary>
        /// Starts false, so if the game launches in fullscreen, the first Update treats it as a
        /// change and raises the event.
        /// </summary>
        private bool fullscreenOnLastFrame;
        public Action<bool> OnFullscreenSettingsChanged;

        public bool GeneralVolumeMute
        {
            get
            {
                return PlayerPreferences.SettingsMuteGeneralVolume;
            }
            set
            {
                // The preference is stored before SetGeneralVolume is called because that method
                // reads the mute flag back from PlayerPreferences. If the order were reversed,
                // unmuting would skip restoring the mixer level.
                PlayerPreferences.SettingsMuteGeneralVolume = value;
                if (value)
                    masterMixer.SetFloat("GeneralVolume", MAX_VOLUME_REDUCE);
                else
                    SetGeneralVolume(PlayerPreferences.SettingsGeneralVolume);
            }
        }

        public bool MusicVolumeMute
        {
            get
            {
                return PlayerPreferences.SettingsMuteMusicVolume;
            }
            set
            {
                PlayerPreferences.SettingsMuteMusicVolume = value;
                if (value)
                    musicMixer.SetFloat("MusicVolume", MAX_VOLUME_REDUCE);
                else
                    SetMusicVolume(PlayerPreferences.SettingsMusicVolume);
            }
        }

        public bool SoundsVolumeMute
        {
            get
            {
                return PlayerPreferences.SettingsMuteSoundsVolume;
            }
            set
            {
                PlayerPreferences.SettingsMuteSoundsVolume = value;
                if (value)
                    soundsMixer.SetFloat("SoundsVolume", MAX_VOLUME_REDUCE);
                else
                    SetSoundsVolume(PlayerPreferences.SettingsSoundsVolume);
            }
        }

        public bool MouseInvert
        {
            get
            {
                return PlayerPreferences.SettingsMouseInvert;
            }
            set
            {
                PlayerPreferences.SettingsMouseInvert = value;
            }
        }

        public bool VSync
        {
            get
            {
                return PlayerPreferences.SettingsVSync;
            }
            set
            {
                PlayerPreferences.SettingsVSync = value;

                // With VSync on, the frame rate is capped at 60 and synced to every vertical
                // blank. With it off, -1 returns to the platform's default rate and syncing is
                // disabled.
                Application.targetFrameRate = value ? 60 : -1;
                QualitySettings.vSyncCount = value ? 1 : 0;
            }
        }

        public void SetGeneralVolume(float value)
        {
            // Maps the slider value to decibels as -80 + 80·√value, so 1 gives 0 dB, 0 gives -80
            // dB and 0.25 gives -40 dB. While muted, the mixer is left alone, but the new value is
            // still saved for when mute is turned off.
            if (!GeneralVolumeMute)
                masterMixer.SetFloat("GeneralVolume", MAX_VOLUME_REDUCE - (float)Math.Sqrt(value) * MAX_VOLUME_REDUCE);
            PlayerPreferences.SettingsGeneralVolume = value;
        }

        public void SetMusicVolume(float value)
        {
            if (!MusicVolumeMute)
                musicMixer.SetFloat("MusicVolume", MAX_VOLUME_REDUCE - (float)Math.Sqrt(value) * MAX_VOLUME_REDUCE);
            PlayerPreferences.SettingsMusicVolume = value;
        }

        public void SetSoundsVolume(float value)
        {
            if (!SoundsVolumeMute)
                soundsMixer.SetFloat("SoundsVolume", MAX_VOLUME_REDUCE - (float)Math.Sqrt(value) * MAX_VOLUME_REDUCE);
            PlayerPreferences.SettingsSoundsVolume = value;
        }

        public void SetGraphicsQualityLevel(int index)
        {
            QualitySettings.SetQualityLevel(index);
            PlayerPreferences.SettingsGraphics = index;
        }

        public void SetResolution(float value)
        {
            PlayerPreferences.SettingsResolution = value;
        }

        public void SetMouseSensitivityX(float value)
        {
            InputController.sensitivityX = value;
            PlayerPreferences.SettingsSensitivityX = value;
        }

        public void SetMouseSensitivityY(float value)
        {
            PlayerPreferences.SettingsSensitivityY = value;
            InputController.sensitivityY = value;
            // Also reapplies the saved invert flag, because setting MouseInvert only stores it and
            // doesn't push it to InputController.
            InputController.invertMouse = MouseInvert;
        }

        private const float MAX_VOLUME_REDUCE = -80;

        private void SetLastPreferences()
        {
            // The mute flags are restored first, so the volume calls below skip muted mixers and
            // only rewrite their saved levels.
            GeneralVolumeMute = PlayerPreferences.SettingsMuteGeneralVolume;
            MusicVolumeMute = PlayerPreferences.SettingsMuteMusicVolume;
            SoundsVolumeMute = PlayerPreferences.SettingsMuteSoundsVolume;

            SetGeneralVolume(PlayerPreferences.SettingsGeneralVolume);
            SetMusicVolume(PlayerPreferences.SettingsMusicVolume);
            SetSoundsVolume(PlayerPreferences.SettingsSoundsVolume);

            SetMouseSensitivityX(PlayerPreferences.SettingsSensitivityX);
            SetMouseSensitivityY(PlayerPreferences.SettingsSensitivityY);
        }

        public UserSettingsManager()
        {
            Instance = this;
            SingletonManager.AddPostInitializator(this);
            SingletonManager.AddUpdater(this);
        }

        private AudioMixer musicMixer;
        private AudioMixer soundsMixer;
        private AudioMixer masterMixer;

        public void PostInitialize()
        {
            musicMixer = MixerGroupManager.GetGroup(MixerGroupManager.Group.Music).audioMixer;
            soundsMixer = MixerGroupManager.GetGroup(MixerGroupManager.Group.SoundEffects).audioMixer;
            masterMixer = MixerGroupManager.GetGroup(MixerGroupManager.Group.Master).audioMixer;

            // Must run after the three mixers are assigned, because replaying the mute and volume
            // settings writes to them.
            SetLastPreferences();

            MainCanvas.AddProgress(0.01f);
        }

        public void Update()
        {
            // The new state is saved and announced only on the frame where it differs from the
            // previous frame, not on every frame.
            if (Screen.fullScreen != fullscreenOnLastFrame)
            {
                PlayerPreferences.SettingsFullscreen = Screen.fullScreen;
                if (OnFullscreenSettingsChanged != null)
                    OnFullscreenSettingsChanged(Screen.fullScreen);

                ClientMonitor.logger.Log(Common.Debug.LogTag.DEBUG, "Fullscreen settings changed", 0);
            }
            fullscreenOnLastFrame = Screen.fullScreen;
        }
    }
}
