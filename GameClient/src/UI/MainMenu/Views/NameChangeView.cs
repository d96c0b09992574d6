/*
 * Single-instance window for changing the player name. Input is filtered to letters and digits on
 * each keystroke and normalized every frame, and the change button sends the name to the lobby.
 * The static result handler shows a success or failure message, refreshes the profile on success
 * and closes the window. The window also destroys itself once the main menu scene is left.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using GameClient.Network;
using static Common.Lobby.Protocol.L2C;
using Common;
using GameClient.Audio;
using GameClient.Loaders;

namespace GameClient.UI.MainMenu.Views
{
    public class NameChangeView : MonoBehaviour
    {
        static NameChangeView instance;

        InputField inputField;
        Button changeButton;
        Button closeButton;

        void Awake()
        {
            // Only one window may exist; a second copy destroys itself before binding anything.
            if (instance != null)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;

            var windowTransform = transform.Find("Window*");

            closeButton = windowTransform.Find("CloseButton*").GetComponent<Button>();
            closeButton.onClick.AddListener(Close);

            changeButton = windowTransform.Find("ChangeButton*").GetComponent<Button>();
            changeButton.onClick.AddListener(Change);

            inputField = windowTransform.Find("InputField*").GetComponent<InputField>();
            // Returning '\0' makes the InputField drop the typed character, so only letters and
            // digits get in.
            inputField.onValidateInput = (string text, int index, char addedChar) => 
            {
                if (!Char.IsLetterOrDigit(addedChar))
                    addedChar = '\0';

                return addedChar;
            };
        }

        void OnDestroy()
        {
            // A duplicate destroyed in Awake must not clear the reference held by the live window.
            if (instance != this)
                return;

            instance = null;
        }

        void Update()
        {
            if (SceneLoader.CurrentSceneType != SceneLoader.SceneType.MainMenu)
            {
                Destroy(gameObject);
                return;
            }

            inputField.text = Common.Utility.FixInputName(inputField.text);
            // The close button is off only while a request is pending, so this keeps the change
            // button off until the reply, and also while the text is empty.
            changeButton.interactable = closeButton.interactable && inputField.text.Length > 0;
        }

        void Close()
        {
            Destroy(gameObject);
        }

        void Change()
        {
            // Both buttons lock, so the name cannot be sent twice or the window closed in the
            // middle of a request.
            changeButton.interactable = false;
            closeButton.interactable = false;

            LobbyNet.instance.SetName(inputField.text, OnNameChangeComplete);
        }

        /// <summary>
        /// Static, so a reply arriving after the window is gone is dropped by the instance check
        /// instead of touching a destroyed object.
        /// </summary>
        static void OnNameChangeComplete(TransactionResult.Result result)
        {
            if (instance == null)
                return;

            var messagesPanel = FindObjectOfType<MessagesPanelView>();
            var buttonParams = new MessagesPanelView.ButtonParams
            {
                text = "OK",
                action = () => 
                {
                    AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
                    messagesPanel.HideMessage(); 
                }
            };
            string message;

            // On success, the profile is requested again so the user info shows the new name.
            if (result == TransactionResult.Result.Success)
            {
                message = LocalizationManager.instance.GetLocalizedValue("NameChangeSuccess");
                // обновляем профайл (только ради имени :-S )
                LobbyNet.instance.RequestProfile(() => MainMenuApplication.Instance.Controller.UserInfoController.RefreshUserInfo());
            }
            else
                message = LocalizationManager.instance.GetLocalizedValue("NameChangeFailed");

            messagesPanel.ShowMessage("", message, new MessagesPanelView.ButtonParams[]{buttonParams});

            // The window closes after the message is shown, whatever the result.
            instance.Close();
        }
    }
}
