/*
 * Polls for the map description at each frame end until it is non-null, then puts it into this
 * object's Text; an empty string counts as loaded.
 */
using System.Collections;
using GameClient;
using GameClient.Map;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    public class MapDescriptionTextLoader : MonoBehaviour
    {
        private void Awake()
        {
            StartCoroutine(LoadText());
        }

        private IEnumerator LoadText()
        {
            string text = null;

            while (text == null)
            {
                text = MapDescriptionLoader.GetDescriptionText();

                yield return new WaitForEndOfFrame();
            }

            GetComponent<Text>().text = text;
        }
    }
}
