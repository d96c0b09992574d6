/*
 * Base for pause windows. Awake finds the pause panel and its confirm dialog, then wires the
 * confirm Yes button. Subclasses implement Switch and may override both binding steps; an override
 * must call base to keep these references and this wiring.
 */
using Common.Game;
using GameClient.Analytics;
using GameClient.Audio;
using UnityEngine;
using UnityEngine.UI;
using GameClient.UI.MainMenu;
using GameClient.Loaders;
using UnityEngine.Events;

namespace GameClient.UI.HUD
{
    abstract class PauseGameWindow : MonoBehaviour
    {
        protected CanvasGroup confirmWindowCanvasGroup;
        protected Button confirmYesButton;
        protected Button confirmNoButton;

        protected Transform pauseGameWindowTransform;

        public abstract void Switch();

        void Awake()
        {
            // Binding must run first because the listener setup uses the buttons that binding
            // finds.
            BindGameObjects();
            BindInteractiveComponents();
        }

        protected virtual void BindGameObjects()
        {
            pauseGameWindowTransform = transform.Find("PausePanel*");
            confirmWindowCanvasGroup = transform.Find("PausePanel*/ConfirmWindow*").GetComponent<CanvasGroup>();
            confirmYesButton = pauseGameWindowTransform.Find("ConfirmWindow*/Buttons*/YesButton*").GetComponent<Button>();
            confirmNoButton = pauseGameWindowTransform.Find("ConfirmWindow*/Buttons*/NoButton*").GetComponent<Button>();
        }

        protected virtual void BindInteractiveComponents()
        {
            confirmYesButton.onClick.AddListener(() =>
            {
                // In order, Yes sends a match-finish event with the match duration, hides the
                // dialog, clears pause mode, loads the main menu scene and plays a click sound.
                ClientAnalytics.instance.SendEvent(new GameEvent("matchFinish").AddParam("reason", "mainmenu").AddParam("duration", GameMatch.instance.GetMatchSeconds()));
                SetCanvasGroupState(confirmWindowCanvasGroup, false);
                GameMatch.instance.pauseMode = false;
                SceneLoader.LoadScene("MainMenu", SceneLoader.SceneType.MainMenu);
                AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
            });
        }

        protected bool InGame
        {
            // True only when a match exists, respawnCount is above zero and the match is not
            // finished.
            get { return GameMatch.instance != null && GameMatch.instance.respawnCount > 0 && !GameMatch.instance.IsFinished(); }
        }

        /// <summary>
        /// Sets only alpha and raycast blocking and leaves interactable unchanged; a hidden group
        /// stops receiving clicks because it no longer blocks raycasts.
        /// </summary>
        protected void SetCanvasGroupState(CanvasGroup group, bool isActive)
        {
            if (isActive)
            {
                group.alpha = 1;
                group.blocksRaycasts = true;
            }
            else
            {
                group.alpha = 0;
                group.blocksRaycasts = false;
            }
        }
    }
}
