/*
 * Static access point for a kick message panel: Awake stores the instance and hides its
 * "KickMessage" child, and the static methods show it, hide it and set its text.
 */
using GameClient.Loaders;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    public class KickWindow : MonoBehaviour
    {
        private GameObject windowObject;
        private Text text;

        private static KickWindow instance;

        private void Awake()
        {
            // The static methods go through this field, so they fail if called before Awake, and a
            // later instance replaces an earlier one.
            instance = this;
            windowObject = transform.Find("KickMessage").gameObject;

            text = windowObject.transform.Find("Text").GetComponent<Text>();

            windowObject.SetActive(false);
        }

        public static void Enable()
        {
            instance.windowObject.SetActive(true);
        }

        public static void Disable()
        {
            instance.windowObject.SetActive(false);
        }

        public static void SetText(string message)
        {
            instance.text.text = message;
        }
    }
}
