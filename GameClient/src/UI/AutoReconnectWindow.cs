/*
 * Wraps an auto-reconnect dialog. The constructor looks up two child texts and loads two localized
 * format strings once. The setters then fill those formats with attempt counts and remaining time,
 * and Destroy removes the whole dialog object.
 */
using UnityEngine;
using UnityEngine.UI;
using GameClient.UI.MainMenu;

namespace GameClient.UI
{
    public sealed class AutoReconnectWindow
    {
        private GameObject gameObject;
        private Text tryText;
        private Text timeText;
        private string tryReconnectBase;
        private string timeReconnectBase;

        public AutoReconnectWindow(Transform transform)
        {
            gameObject = transform.gameObject;
            tryText = transform.FindChildComponent<Text>("Bg/Try");
            timeText = transform.FindChildComponent<Text>("Bg/Time");
            tryReconnectBase = LocalizationManager.instance.GetLocalizedValue("TryReconnectBase");
            timeReconnectBase = LocalizationManager.instance.GetLocalizedValue("TimeReconnectBase");
        }

        public void SetTryText(int tryCount, int maxTryCount)
        {
            tryText.text = string.Format(tryReconnectBase, tryCount, maxTryCount);
        }

        public void SetTimeText(int restoreTime, int maxRestoreTime)
        {
            // Shows the time left rather than the time spent: restoreTime 3 with maxRestoreTime 10
            // formats 7.
            timeText.text = string.Format(timeReconnectBase, maxRestoreTime - restoreTime);
        }

        public void Destroy()
        {
            Object.Destroy(gameObject);
        }
    }
}
