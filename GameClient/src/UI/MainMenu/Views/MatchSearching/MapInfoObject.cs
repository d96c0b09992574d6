/*
 * Wraps a map card's RectTransform in a plain object that fills its name, downloadable picture and
 * unlock hint. The constructor reads the localized unlock format first, then binds the child text
 * and icon components; Clone repeats both on an instantiated copy of the card. SetUnlockLevel
 * compares the player's lobby level with the map's requirement to show or clear the hint and dim
 * the picture.
 */
using System;
using GameClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.MatchSearching
{
    public class MapInfoObject : InstantlyMovable, ICloneable<MapInfoObject>
    {        
        public RectTransform RectTransform => transform;
        
        private DownloadableIcon mapImage;
        private Text nameLabel;
        private Text unlockInfoText;

        /// <summary>
        /// Used as a string.Format pattern with the unlock level as its only argument; stays empty
        /// when no localization manager exists, so the hint then comes out empty.
        /// </summary>
        private string availableFromLevelXLocalized = string.Empty;

        public MapInfoObject(RectTransform objTransform) : base(objTransform)
        {
            GetLocalizedValues();
            
            BindComponents();
        }
        
        public void SetName(string name)
        {
            nameLabel.text = name;
        }
        
        public void TryDownloadImage(string name)
        {
            mapImage.DownloadIcon(name, Resources.ResourceType.MapStaticInfo);
        }

        public void SetUnlockLevel(int unlockLevel)
        {
            if (LobbyNet.instance == null)
            {
                Debug.LogWarning("LobbyNet.instance == null! Can not get users level");
                return;
            }

            // Below the required level the hint is shown and the picture drawn at alpha 102 of
            // 255, about 40 percent; at or above it the hint is cleared and full colour restored.
            if (LobbyNet.instance.CurrentProfile.Level < unlockLevel)
            {
                unlockInfoText.text = string.Format(availableFromLevelXLocalized, unlockLevel);
                mapImage.Color = new Color32(255, 255, 255, 102);
            }
            else
            {
                unlockInfoText.text = string.Empty;
                mapImage.Color = Color.white;
            }
        }

        public MapInfoObject Clone()
        {
            // The copy gets its own wrapper, so it re-reads the localized text and binds its own
            // child components.
            return new MapInfoObject(UnityEngine.Object.Instantiate(transform.gameObject).GetComponent<RectTransform>());
        }
        
        private void GetLocalizedValues()
        {
            if (LocalizationManager.instance == null)
            {
                Debug.LogWarning("LocalizationManager.instance == null! Can not get localized values");
                return;
            }
            
            availableFromLevelXLocalized = LocalizationManager.instance.GetLocalizedValue("AvailableFromLevelX");
        }

        private void BindComponents()
        {
            mapImage = transform.FindChildComponent<DownloadableIcon>("MapImage");
            nameLabel = transform.FindChildComponent<Text>("Name");
            unlockInfoText = transform.FindChildComponent<Text>("UnlockInfo");
        }
    }
}
