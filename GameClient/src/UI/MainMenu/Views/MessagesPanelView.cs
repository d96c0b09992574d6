/*
 * Shows a modal message with a header and text, faded in and out through a CanvasGroup by
 * coroutines. Clicking the panel's own Button closes it and runs a one-shot callback. Given
 * ButtonParams, ShowMessage instead builds pooled buttons and removes the panel click listener
 * until HideMessage binds it again. Awake must bind children, create the pool and register the
 * click listener before any ShowMessage call.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;

namespace GameClient.UI.MainMenu.Views
{
    public sealed class MessagesPanelView : MonoBehaviour, IReferencingObject
    {
        private Text messageLabel;
        private Text messageHeaderLabel;
        private CanvasGroup canvasGroup;
        private Button malevichButton;
        /// <summary>
        /// One-shot callback run and cleared by the next panel click or HideMessage.
        /// </summary>
        private Action onMalevichButtonClick;

        private PrefabButtonsManager<MyButton> prefabsManager;
        private Transform prefabsPool;
        private Transform buttonsContainer;

        public void InitReferences()
        {
        }

        public void Awake()
        {
            BindGameObjects();
            InitPrefabsManager();
            FillPrefabsManager();
            BindInteractiveComponenets();
        }

        private void BindGameObjects()
        {
            messageLabel = transform.FindChildComponent<Text>("MessageBackImage*/Text*");
            messageHeaderLabel = transform.FindChildComponent<Text>("MessageBackImage*/HeaderText*");
            canvasGroup = GetComponent<CanvasGroup>();
            malevichButton = GetComponent<Button>();
            prefabsPool = transform.Find("ButtonsPool*");
            // Pool children stay inactive, so unused buttons are not shown.
            prefabsPool.gameObject.SetActive(false);
            buttonsContainer = transform.Find("MessageBackImage*/ButtonsContainer*");
        }

        private void BindInteractiveComponenets()
        {
            malevichButton.onClick.AddListener(() =>
            {
                StopAllCoroutines();
                StartCoroutine(Hide());
                if(onMalevichButtonClick != null)
                {
                    onMalevichButtonClick.Invoke();
                    onMalevichButtonClick = null;
                }
            });
        }

        private void InitPrefabsManager()
        {
            // Child 0 is the clone template; FillPrefabsManager adds children from index 1 as
            // ready-made buttons.
            GameObject prefab = prefabsPool.GetChild(0).gameObject;
            Func<MyButton> factory = () => new MyButton(Instantiate(prefab).transform);
            prefabsManager = new PrefabButtonsManager<MyButton>(prefabsPool, factory);
        }

        public void FillPrefabsManager()
        {
            for(int i = 1; i < prefabsPool.childCount; ++i)
            {
                prefabsManager.AddItemIntoPool(new MyButton(prefabsPool.GetChild(i)));
            }
        }

        /// <summary>
        /// Returns all extra buttons to the pool and restarts the fade-in, cancelling any fade in
        /// progress.
        /// </summary>
        public void ShowMessage(string header, string message)
        {
            prefabsManager.HideAll();
            messageHeaderLabel.text = header;
            messageLabel.text = message;
            StopAllCoroutines();
            StartCoroutine(Show());
        }

        public void ShowMessage(string header, string message, Action onMessageClick)
        {
            onMalevichButtonClick = onMessageClick;
            ShowMessage(header, message);
        }

        /// <summary>
        /// With the panel listener cleared, only the supplied buttons can act, so an action must
        /// call HideMessage to close the message, as BankView's OK button does.
        /// </summary>
        public void ShowMessage(string header, string message, params ButtonParams[] buttonsParams)
        {
            onMalevichButtonClick = null;
            malevichButton.onClick.RemoveAllListeners();
            ShowMessage(header, message);
            foreach(var param in buttonsParams)
            {
                MyButton button = prefabsManager.Take();
                button.Button.onClick.RemoveAllListeners();
                button.Button.onClick.AddListener(() => param.action());
                button.Label.text = param.text;
                button.Transform.SetParent(buttonsContainer, false);
            }
        }

        public void HideMessage()
        {
            StopAllCoroutines();
            StartCoroutine(Hide());
            if(onMalevichButtonClick != null)
            {
                onMalevichButtonClick.Invoke();
                onMalevichButtonClick = null;
            }
            // Restores the panel click listener removed by the ButtonParams overload.
            BindInteractiveComponenets();
        }

        /// <summary>
        /// Speed is the remaining alpha divided by fadeTime, so a fade takes about fadeTime from
        /// any start; at alpha 0.5 and 0.2 s, the speed is 2.5 per second. The loop stops before
        /// overshooting, and alpha is then set to exactly 1.
        /// </summary>
        private IEnumerator Show()
        {
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            float speed = (1.0f - canvasGroup.alpha) / fadeTime;
            float delta = 0.0f;
            while((canvasGroup.alpha + (delta = Time.deltaTime * speed)) < 1.0f)
            {
                canvasGroup.alpha += delta;
                yield return null;
            }
            canvasGroup.alpha = 1.0f;
        }

        /// <summary>
        /// Raycasts stop at once, but interactable stays on until alpha reaches 0.
        /// </summary>
        private IEnumerator Hide()
        {
            canvasGroup.blocksRaycasts = false;
            float speed = canvasGroup.alpha / fadeTime;
            float delta = 0.0f;
            while((canvasGroup.alpha - (delta = Time.deltaTime * speed)) > 0.0f)
            {
                canvasGroup.alpha -= delta;
                yield return null;
            }
            canvasGroup.alpha = 0.0f;
            canvasGroup.interactable = false;

        }

        public struct ButtonParams
        {
            public string text;
            public Action action;
        }

        private class MyButton : IPrefabButton
        {
            public Transform Transform { get; private set;}
            public Button Button { get; private set;}
            public Text Label { get; private set;}

            public MyButton(Transform buttonTransform)
            {
                Transform = buttonTransform;
                Button = buttonTransform.GetComponent<Button>();
                Label = buttonTransform.FindChildComponent<Text>("Text");
            }

            public void OnPrefabHide()
            {
                Button.onClick.RemoveAllListeners();
            }
        }

        /// <summary>
        /// A public field, so Unity serializes it and the inspector can override the 0.2 s default.
        /// </summary>
        public float fadeTime = 0.2f;
    }
}
