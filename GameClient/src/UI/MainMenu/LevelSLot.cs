/*
 * Toggle row for one level in a match search. Init links the row to a list of level names that
 * other slots can share. Toggling adds or removes this row's name in that list and swaps the check
 * mark and background images. The list is the caller's own object, so all slots given the same
 * list edit it together.
 */
using Common;
using Common.Debug;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System.Collections.Generic;

namespace GameClient.UI.MainMenu
{
    public class LevelSLot : MonoBehaviour
    {
        private Toggle toggle;
        private string levelName;
        private List<string> searchTargetList = new List<string>();
        private Image checkMark;
        Image toggleBgNormal;
        System.Action onError;

        public void Awake()
        {
            toggle = transform.FindChildComponent<Toggle>("Toggle");
            checkMark = transform.FindChildComponent<Image>("Toggle/Check");
            toggleBgNormal = transform.FindChildComponent<Image>("Toggle/BackNotSelected");
        }

        /// <summary>
        /// Must run after Awake, because it uses the cached toggle. Each call adds another
        /// listener, so calling it twice makes OnSelect run twice per change.
        /// </summary>
        public void Init(string levelTitle, System.Action onLoadingError, ref List<string> searchTargetList)
        {
            levelName = levelTitle;
            this.searchTargetList = searchTargetList;
            toggle.onValueChanged.AddListener(OnSelect);
            onError = onLoadingError;
        }

        public void Select()
        {
            // Setting isOn raises onValueChanged when the value changes, so OnSelect also adds the
            // level to the list.
            toggle.isOn = true;
            checkMark.enabled = true;
            toggleBgNormal.enabled = false;
        }

        public void OnSelect(bool isOn)
        {
            if (isOn)
            {
                if (!searchTargetList.Contains(levelName))
                {
                    searchTargetList.Add(levelName);
                }
            }
            else
            {
                if (searchTargetList.Contains(levelName))
                {
                    if (!searchTargetList.Remove(levelName))
                    {
                        ClientMonitor.logger.Warning(LogTag.UTILITIES, string.Format("the item {0} isn't found in target list", levelName));
                    }
                }
            }
            checkMark.enabled = isOn;
            toggleBgNormal.enabled = !isOn;

        }
    }
}
