using System.Collections.Generic;
using GameClient.Loaders;

namespace GameClient.UI.MainMenu
{
    // Static names of the sounds that are used in this metagame scene, also includes the method to load all of them
    public struct MainMenuSoundNames
    {
        public enum SoundType 
        { 
            buy, 
            buttonClick, 
            close, 
            win, 
            lose, 
            ExpMenu, 
            ExpMenu2, 
            LevelUp,
            ChestShow,
            ChestOpen,
            ChestWelding,
            ChestMaterial,
            RewardSwoosh,
        };

        /// <summary>
        /// Filled lazily; GetSoundName calls Init on first use if LoadSounds has not run yet.
        /// </summary>
        private static Dictionary<SoundType, string> soundNames;

        private static void Init()
        {
            soundNames = new Dictionary<SoundType, string>
            {
                { SoundType.buy, "buy" },
                { SoundType.buttonClick, "Tap_2" },
                { SoundType.close, "Tap_close" },
                { SoundType.win, "Game_win" },
                { SoundType.lose, "Game_lose" },
                { SoundType.ChestShow, "Chest_swoosh" },
                { SoundType.ExpMenu, "Exp_menu" },
                { SoundType.ExpMenu2, "Exp_menu2" },
                { SoundType.ChestOpen, "chest_open" },
                { SoundType.ChestWelding, "Chest_welding" },
                { SoundType.ChestMaterial, "material" },
                { SoundType.RewardSwoosh, "Titles Swoosh_2" },
                { SoundType.LevelUp, "LevelUp" }
                
            };
        }

        /// <summary>
        /// Registers every mapped clip name with the shared clip store under the General resource
        /// type.
        /// </summary>
        public static void LoadSounds()
        {
            Init();

            foreach (var pair in soundNames)
            {
                // Add sound to static storage of different scenes sounds
                Audio.AudioClipStore.Add(pair.Value, Resources.ResourceType.General, 1, false);
            }
        }


        #region Getting methods
        
        // Get name of sound where it will be comfortable and flexible (determine number from all sounds of certain type you want)
        public static string GetSoundName(SoundType type)
        {
            if (soundNames == null)
                Init();

            string soundName;

            // A type with no entry falls back to the button click sound instead of throwing.
            if (soundNames.TryGetValue(type, out soundName))
                return soundName;
            else
                return soundNames[SoundType.buttonClick];
        }

        private static string[] mainThemes;

        /// <summary>
        /// The scene argument is not used, and mainThemes is never assigned here, so this returns
        /// null.
        /// </summary>
        public static string[] GetThemeSoundNames(SceneLoader.SceneType scene)
        {
            return mainThemes;
        }

        #endregion
    }
}
