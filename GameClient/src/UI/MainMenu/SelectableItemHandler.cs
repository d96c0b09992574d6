/*
 * Passes Unity pointer events on to optional Action callbacks, so other scripts can react without
 * implementing the event interfaces themselves. Pointer down and up also set and clear a pressed
 * flag. While that flag is set, Update calls OnPointerPressedCallback once per frame.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GameClient.UI.MainMenu
{
    public class SelectableItemHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public Action OnPointerEnterCallback;
        public Action OnPointerExitCallback;
        public Action OnPointerDownCallback;
        public Action OnPointerUpCallback;
        public Action OnPointerPressedCallback;

        private bool isPressed;
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (OnPointerEnterCallback != null)
            {
                OnPointerEnterCallback();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (OnPointerExitCallback != null)
            {
                OnPointerExitCallback();
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            isPressed = true;
            if (OnPointerDownCallback != null)
            {
                OnPointerDownCallback();
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            isPressed = false;
            if (OnPointerUpCallback != null)
            {
                OnPointerUpCallback();
            }
        }

        /// <summary>
        /// The held callback runs on every frame between pointer down and pointer up, so its cost
        /// repeats each frame.
        /// </summary>
        void Update()
        {
            if (isPressed && OnPointerPressedCallback != null)
            {
                OnPointerPressedCallback();
            }
        }

        /// <summary>
        /// Clears only the four event callbacks; OnPointerPressedCallback is not reset here.
        /// </summary>
        public void ClearAllCallbacks()
        {
            OnPointerEnterCallback = null;
            OnPointerExitCallback = null;
            OnPointerDownCallback = null;
            OnPointerUpCallback = null;
        }
    }
}
