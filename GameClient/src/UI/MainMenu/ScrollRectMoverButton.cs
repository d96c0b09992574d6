/*
 * Button that scrolls a ScrollRect in one direction while it is held. Awake adds a
 * SelectableItemHandler whose pointer down and up callbacks set a pressed flag. Each frame, Update
 * moves the normalized scroll position while that flag is set. It then enables the button only
 * when the content is at least as large as the viewport along that axis. ScrollRect must be
 * assigned before Awake, because Awake reads its content.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu
{
    [RequireComponent(typeof(Button))]
    public class ScrollRectMoverButton : MonoBehaviour
    {
        public ScrollRect ScrollRect;
        public ScrollDirectionality Directionality;

        private SelectableItemHandler handler;
        private bool isButtonPressed;
        private RectTransform scrollRectContentTransform;
        private RectTransform scrollRectTransform;
        private Button button;
        private void Awake()
        {
            handler = gameObject.AddComponent<SelectableItemHandler>();
            handler.OnPointerDownCallback = () => { isButtonPressed = true; };
            handler.OnPointerUpCallback = () => { isButtonPressed = false; };

            scrollRectContentTransform = ScrollRect.content;
            scrollRectTransform = ScrollRect.GetComponent<RectTransform>();
            button = GetComponent<Button>();
            if (button == null)
            {
                button = gameObject.AddComponent<Button>();
            }
        }

        private void Update()
        {
            // Move runs on every frame the pointer stays down, and each step is scaled by
            // deltaTime, so the scroll speed depends on elapsed time rather than frame rate.
            if (isButtonPressed)
            {
                Move();
            }
            ButtonViewUpdate();
        }

        private void Move()
        {
            switch (Directionality)
            {
                case ScrollDirectionality.top:
                {
                    // Each step adds deltaTime × viewport height / content height. With a 400-high
                    // viewport and 1600-high content, one second of holding adds 0.25 to the
                    // normalized position.
                    if (ScrollRect.verticalNormalizedPosition < 1.0f)
                    {
                        ScrollRect.verticalNormalizedPosition += Time.deltaTime / scrollRectContentTransform.rect.height *
                                         scrollRectTransform.rect.height;
                    }
                    break;
                }
                case ScrollDirectionality.bottom:
                {
                    // Bottom and left lower the normalized position, which is 0 at those ends. Top
                    // and right raise it toward 1.
                    if (ScrollRect.verticalNormalizedPosition > 0.0f)
                    {
                        ScrollRect.verticalNormalizedPosition -= Time.deltaTime / scrollRectContentTransform.rect.height *
                                         scrollRectTransform.rect.height;
                    }
                    break;
                }
                case ScrollDirectionality.left:
                {
                    if (ScrollRect.horizontalNormalizedPosition > 0.0f)
                    {
                        ScrollRect.horizontalNormalizedPosition -= Time.deltaTime / scrollRectContentTransform.rect.width *
                                         scrollRectTransform.rect.width;
                    }
                    break;
                }
                case ScrollDirectionality.right:
                {
                    if (ScrollRect.horizontalNormalizedPosition < 1.0f)
                    {
                        ScrollRect.horizontalNormalizedPosition += Time.deltaTime / scrollRectContentTransform.rect.width *
                                         scrollRectTransform.rect.width;
                    }
                    break;
                }
            }
        }

        public void ButtonViewUpdate()
        {
            if (Directionality == ScrollDirectionality.top || Directionality == ScrollDirectionality.bottom)
            {
                // Content smaller than the viewport has nothing to scroll, so the button is
                // disabled. Equal sizes still leave it interactable.
                if (scrollRectContentTransform.rect.height < scrollRectTransform.rect.height)
                {
                    button.interactable = false;
                    return;
                }
                button.interactable = true;
                return;
            }
            if (scrollRectContentTransform.rect.width < scrollRectTransform.rect.width)
            {
                button.interactable = false;
                return;
            }
            button.interactable = true;
        }

        /// <summary>
        /// top and bottom use the vertical axis, and left and right use the horizontal one.
        /// </summary>
        public enum ScrollDirectionality
        {
            top,
            bottom,
            left,
            right
        }
    }
}
