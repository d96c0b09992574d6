/*
 * Here the pause window is just the confirm window. Switch, only while in game, flips that window
 * and GameMatch.pauseMode together, and the confirm No button calls Switch to close it again.
 * Update hides the window once the player is no longer in game.
 */
using GameClient.Audio;
using GameClient.Managers;
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    internal class PauseGameWindowMobile : PauseGameWindow
    {
        public override void Switch()
        {
            if (InGame)
            {
                SetActivity(!GameMatch.instance.pauseMode);
            }
        }

        protected override void BindInteractiveComponents()
        {
            base.BindInteractiveComponents();
            confirmNoButton.onClick.AddListener(() =>
            {
                Switch();
            });

        }

        private void SetActivity(bool enabled)
        {
            SetCanvasGroupState(confirmWindowCanvasGroup, enabled);
            GameMatch.instance.pauseMode = enabled;

        }

        private void Update()
        {
            if (confirmWindowCanvasGroup.blocksRaycasts && !InGame)
                SetCanvasGroupState(confirmWindowCanvasGroup, false);
        }
    }
}
