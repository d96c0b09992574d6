using GameClient.Loaders;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    /// <summary>
    /// Is used to set a proper ui text for a battle info window
    /// </summary>
    public class MapNameTextLoader : MonoBehaviour
    {
        private void Awake()
        {
            // The scene name is used as the localization key.
            GetComponent<Text>().text = LocalizationManager.instance.GetLocalizedValue(SceneLoader.CurrentSceneName);
        }
    }
}
