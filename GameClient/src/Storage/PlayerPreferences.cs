/*
 * Keeps a set of player settings in static fields and mirrors each change into Unity PlayerPrefs.
 * Prepare fills the fields by resetting them to defaults and then reading each stored key, writing
 * the default for any key that is missing. After that, getters only read the fields, and setters
 * update the field and stage a PlayerPrefs write when the value changes. Bools go through the
 * GetBoolKey and SetBoolKey helpers as 1 or 0 ints, floats through SetFloat and GetFloat, and the
 * graphics level through SetInt and GetInt. Prepare ends by forcing auto-aim and auto-shoot to
 * true.
 */
using UnityEngine;

namespace GameClient.Storage {
    /// <summary>
    /// Static cache of player settings backed by Unity PlayerPrefs. Each property getter returns
    /// the in-memory copy, so Prepare must run before any getter is read or the values are only the
    /// C# field defaults (false or 0), not the constants below.
    /// </summary>
    public static class PlayerPreferences {
        const string PLAYERPREFS_VERSION_KEY = "playerPrefsVersion";

        /// <summary>
        /// These strings are the names stored in PlayerPrefs. If one is renamed, Prepare no longer
        /// finds the old key, writes the default under the new name, and the player's earlier value
        /// is no longer read.
        /// </summary>
        const string PLAYERPREFS_AUTOAIM_KEY = "autoAim";
        const string PLAYERPREFS_AUTOSHOOT_KEY = "autoShoot";

        /// <summary>
        /// Each settings key pairs with one cached field, one property and one load block in
        /// Prepare. Adding a setting needs all four, or the new value is either never loaded or
        /// never saved.
        /// </summary>
        const string PLAYERPREFS_SETTINGS_FULLSCREEN_KEY = "settingsFullscreenAtStart";
        const string PLAYERPREFS_SETTINGS_MUTE_GENERAL_KEY = "settingsMute";
        const string PLAYERPREFS_SETTINGS_MUTE_MUSIC_KEY = "settingsMuteMusic";
        const string PLAYERPREFS_SETTINGS_MUTE_SOUNDS_KEY = "settingsMuteSounds";
        const string PLAYERPREFS_SETTINGS_GENERAL_VOLUME_KEY = "settingsVolume";
        const string PLAYERPREFS_SETTINGS_MUSIC_VOLUME_KEY = "settingsMusicVolume";
        const string PLAYERPREFS_SETTINGS_SOUNDS_VOLUME_KEY = "settingsSoundsVolume";
        const string PLAYERPREFS_SETTINGS_GRAPHICS_KEY = "settingsGraphicsLevel";
        const string PLAYERPREFS_SETTINGS_RESOLUTION_KEY = "settingsResolution";
        const string PLAYERPREFS_SETTINGS_SENS_X_KEY = "settingsMouseSensX";
        const string PLAYERPREFS_SETTINGS_SENS_Y_KEY = "settingsMouseSensY";
        const string PLAYERPREFS_SETTINGS_MOUSE_INVERT_KEY = "settingsMouseInvert";
        const string PLAYERPREFS_SETTINGS_VSYNC_KEY = "settingsVSync";

        /// <summary>
        /// Defaults are used both to seed the in-memory fields and to write a key the first time it
        /// is missing from PlayerPrefs.
        /// </summary>
        const bool PLAYERPREFS_AUTOAIM_DEFAULT = false;
        const bool PLAYERPREFS_AUTOSHOOT_DEFAULT = false;
        const bool PLAYERPREFS_SETTINGS_FULLSCREEN_DEFAULT = false;
        const bool PLAYERPREFS_SETTINGS_MUTE_GENERAL_DEFAULT = false;
        const bool PLAYERPREFS_SETTINGS_MUTE_MUSIC_DEFAULT = false;
        const bool PLAYERPREFS_SETTINGS_MUTE_SOUNDS_DEFAULT = false;
        const float PLAYERPREFS_SETTINGS_GENERAL_VOLUME_DEFAULT = 1.0f;
        const float PLAYERPREFS_SETTINGS_MUSIC_VOLUME_DEFAULT = 1.0f;
        const float PLAYERPREFS_SETTINGS_SOUNDS_VOLUME_DEFAULT = 1.0f;
        const int PLAYERPREFS_SETTINGS_GRAPHICS_DEFAULT = 2;
        const float PLAYERPREFS_SETTINGS_RESOLUTION_DEFAULT = 1.0f;
        const float PLAYERPREFS_SETTINGS_SENS_X_DEFAULT = 1.0f;
        const float PLAYERPREFS_SETTINGS_SENS_Y_DEFAULT = 1.0f;
        const bool PLAYERPREFS_SETTINGS_MOUSE_INVERT_DEFAULT = false;
        const bool PLAYERPREFS_SETTINGS_VSYNC_DEFAULT = false;

        /// <summary>
        /// Only the setters and Prepare assign these two fields.
        /// </summary>
        static bool autoAimVal;
        static bool autoShootVal;

        /// <summary>
        /// Setters skip an unchanged value so that PlayerPrefs is written only on a real change.
        /// They only stage the write; nothing here calls PlayerPrefs.Save.
        /// </summary>
        public static bool AutoAim {
            // Reads only the cached field. A value written to PlayerPrefs by other code is not
            // seen here until Prepare runs again.
            get { return autoAimVal; }
            set {
                // For example, if the cache already holds true, assigning true returns here and
                // leaves PlayerPrefs untouched.
                if (value == autoAimVal) {
                    return;
                }
                autoAimVal = value;
                // The cache is updated before the write, so a getter read during or after this
                // call already sees the new value.
                SetBoolKey(PLAYERPREFS_AUTOAIM_KEY, value);
            }
        }

        /// <summary>
        /// Follows the same change check and 1 or 0 int storage as AutoAim.
        /// </summary>
        public static bool AutoShoot {
            get { return autoShootVal; }
            set {
                if (value == autoShootVal) {
                    return;
                }
                autoShootVal = value;
                SetBoolKey(PLAYERPREFS_AUTOSHOOT_KEY, value);
            }
        }

        /// <summary>
        /// Backing fields for the settings properties. Their types match the PlayerPrefs call used
        /// for each key: bool uses the int helpers, float uses SetFloat or GetFloat, and int uses
        /// SetInt or GetInt.
        /// </summary>
        static bool settingsFullscreenVal;
        static bool settingsMuteGeneralVolumeVal;
        static bool settingsMuteMusicVolumeVal;
        static bool settingsMuteSoundsVolumeVal;
        static float settingsGeneralVolumeVal;
        static float settingsMusicVolumeVal;
        static float settingsSoundsVolumeVal;
        static int settingsGraphicsVal;
        static float settingsResolutionVal;
        static float settingsSensitivityXVal;
        static float settingsSensitivityYVal;
        static bool settingsMouseInvertVal;
        static bool settingsVSyncVal;

        /// <summary>
        /// Stores only the flag. Nothing in this class applies fullscreen to the screen.
        /// </summary>
        public static bool SettingsFullscreen {
            get { return settingsFullscreenVal; }
            set {
                if (value == settingsFullscreenVal) {
                    return;
                }
                settingsFullscreenVal = value;
                SetBoolKey(PLAYERPREFS_SETTINGS_FULLSCREEN_KEY, value);
            }
        }

        /// <summary>
        /// Each mute flag is kept apart from its volume float, so muting leaves the stored volume
        /// as it was, and unmuting finds the earlier level still cached.
        /// </summary>
        public static bool SettingsMuteGeneralVolume {
            get { return settingsMuteGeneralVolumeVal; }
            set {
                if (value == settingsMuteGeneralVolumeVal) {
                    return;
                }
                settingsMuteGeneralVolumeVal = value;
                SetBoolKey(PLAYERPREFS_SETTINGS_MUTE_GENERAL_KEY, value);
            }
        }

        /// <summary>
        /// Same pattern as SettingsMuteGeneralVolume, for music.
        /// </summary>
        public static bool SettingsMuteMusicVolume {
            get { return settingsMuteMusicVolumeVal; }
            set {
                if (value == settingsMuteMusicVolumeVal) {
                    return;
                }
                settingsMuteMusicVolumeVal = value;
                SetBoolKey(PLAYERPREFS_SETTINGS_MUTE_MUSIC_KEY, value);
            }
        }

        /// <summary>
        /// Same pattern as SettingsMuteGeneralVolume, for sounds.
        /// </summary>
        public static bool SettingsMuteSoundsVolume {
            get { return settingsMuteSoundsVolumeVal; }
            set {
                if (value == settingsMuteSoundsVolumeVal) {
                    return;
                }
                settingsMuteSoundsVolumeVal = value;
                SetBoolKey(PLAYERPREFS_SETTINGS_MUTE_SOUNDS_KEY, value);
            }
        }

        /// <summary>
        /// Float setters compare with exact equality, so a value differing only by rounding still
        /// counts as a change and is written again.
        /// </summary>
        public static float SettingsGeneralVolume {
            // There is no clamp, so a value outside 0 to 1 is cached and stored as given.
            get { return settingsGeneralVolumeVal; }
            set {
                if (value == settingsGeneralVolumeVal) {
                    return;
                }
                settingsGeneralVolumeVal = value;
                PlayerPrefs.SetFloat(PLAYERPREFS_SETTINGS_GENERAL_VOLUME_KEY, value);
            }
        }

        public static float SettingsMusicVolume {
            // Unclamped like the general volume. The default after a fresh Prepare is 1.0f.
            get { return settingsMusicVolumeVal; }
            set {
                if (value == settingsMusicVolumeVal) {
                    return;
                }
                settingsMusicVolumeVal = value;
                PlayerPrefs.SetFloat(PLAYERPREFS_SETTINGS_MUSIC_VOLUME_KEY, value);
            }
        }

        public static float SettingsSoundsVolume {
            // Unclamped like the general volume. The default after a fresh Prepare is 1.0f.
            get { return settingsSoundsVolumeVal; }
            set {
                if (value == settingsSoundsVolumeVal) {
                    return;
                }
                settingsSoundsVolumeVal = value;
                PlayerPrefs.SetFloat(PLAYERPREFS_SETTINGS_SOUNDS_VOLUME_KEY, value);
            }
        }

        /// <summary>
        /// No range check is made here; whatever int is assigned is cached and stored as given.
        /// </summary>
        public static int SettingsGraphics {
            // After Prepare with no stored key this returns 2, the default that Prepare also
            // writes to PlayerPrefs.
            get { return settingsGraphicsVal; }
            set {
                if (value == settingsGraphicsVal) {
                    return;
                }
                settingsGraphicsVal = value;
                PlayerPrefs.SetInt(PLAYERPREFS_SETTINGS_GRAPHICS_KEY, value);
            }
        }

        public static float SettingsResolution {
            // A plain float with default 1.0f. This class gives it no other meaning and no range.
            get { return settingsResolutionVal; }
            set {
                if (value == settingsResolutionVal) {
                    return;
                }
                settingsResolutionVal = value;
                PlayerPrefs.SetFloat(PLAYERPREFS_SETTINGS_RESOLUTION_KEY, value);
            }
        }

        public static float SettingsSensitivityX {
            // Default 1.0f after Prepare, with no lower or upper bound enforced here.
            get { return settingsSensitivityXVal; }
            set {
                if (value == settingsSensitivityXVal) {
                    return;
                }
                settingsSensitivityXVal = value;
                PlayerPrefs.SetFloat(PLAYERPREFS_SETTINGS_SENS_X_KEY, value);
            }
        }

        public static float SettingsSensitivityY {
            // Handled the same way as SettingsSensitivityX but under its own key, so the two axes
            // can differ.
            get { return settingsSensitivityYVal; }
            set {
                if (value == settingsSensitivityYVal) {
                    return;
                }
                settingsSensitivityYVal = value;
                PlayerPrefs.SetFloat(PLAYERPREFS_SETTINGS_SENS_Y_KEY, value);
            }
        }

        public static bool SettingsMouseInvert {
            // Stored as a 1 or 0 int like the other bools.
            get { return settingsMouseInvertVal; }
            set {
                if (value == settingsMouseInvertVal) {
                    return;
                }
                settingsMouseInvertVal = value;
                SetBoolKey(PLAYERPREFS_SETTINGS_MOUSE_INVERT_KEY, value);
            }
        }

        public static bool SettingsVSync {
            // Stored as a 1 or 0 int like the other bools. Nothing here applies the setting to
            // rendering.
            get { return settingsVSyncVal; }
            set {
                if (value == settingsVSyncVal) {
                    return;
                }
                settingsVSyncVal = value;
                SetBoolKey(PLAYERPREFS_SETTINGS_VSYNC_KEY, value);
            }
        }

        /// <summary>
        /// Bools are stored as ints, where 1 means true. Any other stored int, including 0 or a
        /// value written by other code, reads back as false.
        /// </summary>
        static bool GetBoolKey(string key)
        {
            // For example, a stored int of 2 reads back as false. Prepare calls this only after
            // HasKey succeeds, so the lookup always has a stored value to read.
            return PlayerPrefs.GetInt(key) == 1;
        }

        /// <summary>
        /// The counterpart of GetBoolKey: true is written as 1 and false as 0.
        /// </summary>
        static void SetBoolKey(string key, bool val)
        {
            // Only 1 or 0 is ever written here, so values written by this class round-trip exactly
            // through GetBoolKey.
            PlayerPrefs.SetInt(key, (val == true) ? 1 : 0);
        }

        /// <summary>
        /// Loads every cached setting. Each field is first reset to its default. Then, for each
        /// key, a missing key is written with that default, and an existing key overwrites the
        /// default with the stored value. Calling this again reloads from PlayerPrefs and discards
        /// nothing, because the setters already keep PlayerPrefs in step.
        /// </summary>
        public static void Prepare() {
            // The fields are reset first so that a repeated Prepare never keeps a stale cached
            // value. If a key has been deleted from PlayerPrefs since the last call, the default
            // is restored for it instead.
            autoAimVal = PLAYERPREFS_AUTOAIM_DEFAULT;
            autoShootVal = PLAYERPREFS_AUTOSHOOT_DEFAULT;
            settingsFullscreenVal = PLAYERPREFS_SETTINGS_FULLSCREEN_DEFAULT;
            settingsMuteGeneralVolumeVal = PLAYERPREFS_SETTINGS_MUTE_GENERAL_DEFAULT;
            settingsMuteMusicVolumeVal = PLAYERPREFS_SETTINGS_MUTE_MUSIC_DEFAULT;
            settingsMuteSoundsVolumeVal = PLAYERPREFS_SETTINGS_MUTE_SOUNDS_DEFAULT;
            settingsGeneralVolumeVal = PLAYERPREFS_SETTINGS_GENERAL_VOLUME_DEFAULT;
            settingsMusicVolumeVal = PLAYERPREFS_SETTINGS_MUSIC_VOLUME_DEFAULT;
            settingsSoundsVolumeVal = PLAYERPREFS_SETTINGS_SOUNDS_VOLUME_DEFAULT;
            settingsGraphicsVal = PLAYERPREFS_SETTINGS_GRAPHICS_DEFAULT;
            settingsResolutionVal = PLAYERPREFS_SETTINGS_RESOLUTION_DEFAULT;
            settingsSensitivityXVal = PLAYERPREFS_SETTINGS_SENS_X_DEFAULT;
            settingsSensitivityYVal = PLAYERPREFS_SETTINGS_SENS_Y_DEFAULT;
            settingsMouseInvertVal = PLAYERPREFS_SETTINGS_MOUSE_INVERT_DEFAULT;
            settingsVSyncVal = PLAYERPREFS_SETTINGS_VSYNC_DEFAULT;

            // Missing key: the default is persisted, so a later HasKey check finds the key and the
            // stored value matches the cache.
            if (!PlayerPrefs.HasKey(PLAYERPREFS_AUTOAIM_KEY)) {
                // Trace for a first run: there is no autoAim key, so 0 is written and autoAimVal
                // stays false from the reset above.
                SetBoolKey(PLAYERPREFS_AUTOAIM_KEY, PLAYERPREFS_AUTOAIM_DEFAULT);
            } else {
                // Trace for a later run: a stored 1 makes autoAimVal true. Any other stored int
                // makes it false.
                autoAimVal = GetBoolKey(PLAYERPREFS_AUTOAIM_KEY);
            }

            if (!PlayerPrefs.HasKey(PLAYERPREFS_AUTOSHOOT_KEY)) {
                SetBoolKey(PLAYERPREFS_AUTOSHOOT_KEY, PLAYERPREFS_AUTOSHOOT_DEFAULT);
            } else {
                autoShootVal = GetBoolKey(PLAYERPREFS_AUTOSHOOT_KEY);
            }

            if (!PlayerPrefs.HasKey(PLAYERPREFS_SETTINGS_FULLSCREEN_KEY)) {
                SetBoolKey(PLAYERPREFS_SETTINGS_FULLSCREEN_KEY, PLAYERPREFS_SETTINGS_FULLSCREEN_DEFAULT);
            } else {
                settingsFullscreenVal = GetBoolKey(PLAYERPREFS_SETTINGS_FULLSCREEN_KEY);
            }

            if (!PlayerPrefs.HasKey(PLAYERPREFS_SETTINGS_MUTE_GENERAL_KEY)) {
                SetBoolKey(PLAYERPREFS_SETTINGS_MUTE_GENERAL_KEY, PLAYERPREFS_SETTINGS_MUTE_GENERAL_DEFAULT);
            } else {
                settingsMuteGeneralVolumeVal = GetBoolKey(PLAYERPREFS_SETTINGS_MUTE_GENERAL_KEY);
            }

            if (!PlayerPrefs.HasKey(PLAYERPREFS_SETTINGS_MUTE_MUSIC_KEY)) {
                SetBoolKey(PLAYERPREFS_SETTINGS_MUTE_MUSIC_KEY, PLAYERPREFS_SETTINGS_MUTE_MUSIC_DEFAULT);
            } else {
                settingsMuteMusicVolumeVal = GetBoolKey(PLAYERPREFS_SETTINGS_MUTE_MUSIC_KEY);
            }

            if (!PlayerPrefs.HasKey(PLAYERPREFS_SETTINGS_MUTE_SOUNDS_KEY)) {
                SetBoolKey(PLAYERPREFS_SETTINGS_MUTE_SOUNDS_KEY, PLAYERPREFS_SETTINGS_MUTE_SOUNDS_DEFAULT);
            } else {
                settingsMuteSoundsVolumeVal = GetBoolKey(PLAYERPREFS_SETTINGS_MUTE_SOUNDS_KEY);
            }

            // Float keys follow the same pattern through SetFloat and GetFloat. For example, a
            // stored 0.5 replaces the 1.0f that the reset put in the field.
            if (!PlayerPrefs.HasKey(PLAYERPREFS_SETTINGS_GENERAL_VOLUME_KEY)) {
                PlayerPrefs.SetFloat(PLAYERPREFS_SETTINGS_GENERAL_VOLUME_KEY, PLAYERPREFS_SETTINGS_GENERAL_VOLUME_DEFAULT);
            } else {
                settingsGeneralVolumeVal = PlayerPrefs.GetFloat(PLAYERPREFS_SETTINGS_GENERAL_VOLUME_KEY);
            }

            if (!PlayerPrefs.HasKey(PLAYERPREFS_SETTINGS_MUSIC_VOLUME_KEY)) {
                PlayerPrefs.SetFloat(PLAYERPREFS_SETTINGS_MUSIC_VOLUME_KEY, PLAYERPREFS_SETTINGS_MUSIC_VOLUME_DEFAULT);
            } else {
                settingsMusicVolumeVal = PlayerPrefs.GetFloat(PLAYERPREFS_SETTINGS_MUSIC_VOLUME_KEY);
            }

            if (!PlayerPrefs.HasKey(PLAYERPREFS_SETTINGS_SOUNDS_VOLUME_KEY)) {
                PlayerPrefs.SetFloat(PLAYERPREFS_SETTINGS_SOUNDS_VOLUME_KEY, PLAYERPREFS_SETTINGS_SOUNDS_VOLUME_DEFAULT);
            } else {
                settingsSoundsVolumeVal = PlayerPrefs.GetFloat(PLAYERPREFS_SETTINGS_SOUNDS_VOLUME_KEY);
            }

            if (!PlayerPrefs.HasKey(PLAYERPREFS_SETTINGS_GRAPHICS_KEY)) {
                // On a first run this writes 2, which matches the field's reset value, so cache
                // and storage agree right away.
                PlayerPrefs.SetInt(PLAYERPREFS_SETTINGS_GRAPHICS_KEY, PLAYERPREFS_SETTINGS_GRAPHICS_DEFAULT);
            } else {
                settingsGraphicsVal = PlayerPrefs.GetInt(PLAYERPREFS_SETTINGS_GRAPHICS_KEY);
            }

            if (!PlayerPrefs.HasKey(PLAYERPREFS_SETTINGS_RESOLUTION_KEY)) {
                // The resolution default of 1.0f is persisted on first run in the same way as the
                // other floats.
                PlayerPrefs.SetFloat(PLAYERPREFS_SETTINGS_RESOLUTION_KEY, PLAYERPREFS_SETTINGS_RESOLUTION_DEFAULT);
            } else {
                settingsResolutionVal = PlayerPrefs.GetFloat(PLAYERPREFS_SETTINGS_RESOLUTION_KEY);
            }

            if (!PlayerPrefs.HasKey(PLAYERPREFS_SETTINGS_SENS_X_KEY)) {
                // The X and Y sensitivity keys are loaded independently, so one axis can keep its
                // default while the other holds a stored value.
                PlayerPrefs.SetFloat(PLAYERPREFS_SETTINGS_SENS_X_KEY, PLAYERPREFS_SETTINGS_SENS_X_DEFAULT);
            } else {
                settingsSensitivityXVal = PlayerPrefs.GetFloat(PLAYERPREFS_SETTINGS_SENS_X_KEY);
            }

            if (!PlayerPrefs.HasKey(PLAYERPREFS_SETTINGS_SENS_Y_KEY)) {
                PlayerPrefs.SetFloat(PLAYERPREFS_SETTINGS_SENS_Y_KEY, PLAYERPREFS_SETTINGS_SENS_Y_DEFAULT);
            } else {
                settingsSensitivityYVal = PlayerPrefs.GetFloat(PLAYERPREFS_SETTINGS_SENS_Y_KEY);
            }

            if (!PlayerPrefs.HasKey(PLAYERPREFS_SETTINGS_MOUSE_INVERT_KEY)) {
                // The mouse-invert default of false is persisted as 0 through SetBoolKey.
                SetBoolKey(PLAYERPREFS_SETTINGS_MOUSE_INVERT_KEY, PLAYERPREFS_SETTINGS_MOUSE_INVERT_DEFAULT);
            } else {
                settingsMouseInvertVal = GetBoolKey(PLAYERPREFS_SETTINGS_MOUSE_INVERT_KEY);
            }

            if (!PlayerPrefs.HasKey(PLAYERPREFS_SETTINGS_VSYNC_KEY)) {
                // VSync is the last key loaded. All cached fields hold their loaded or default
                // values before the two assignments below.
                SetBoolKey(PLAYERPREFS_SETTINGS_VSYNC_KEY, PLAYERPREFS_SETTINGS_VSYNC_DEFAULT);
            } else {
                settingsVSyncVal = GetBoolKey(PLAYERPREFS_SETTINGS_VSYNC_KEY);
            }

            // Runs after loading, so whatever auto-shoot and auto-aim values were stored are
            // replaced by true on every Prepare. Because the cached value now differs from false,
            // the setter also writes true back to PlayerPrefs.
            AutoShoot = true;
            // Because these assignments run on every Prepare, the auto-aim and auto-shoot defaults
            // only matter between the reset above and this point. Any getter read after Prepare
            // returns true.
            AutoAim = true;
        }
    }
}
