/*
 * Fades arsenal category panels in and out through a CanvasGroup. Awake binds the panel's objects,
 * and subclasses must assign canvasGroup inside SetCanvasGroup for the fades to work. Show and
 * Hide each cancel any fade still running before they start the next one, so only one coroutine
 * drives the alpha at a time.
 */
using UnityEngine;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public abstract class ArsenalCategoryView : MonoBehaviour, IArsenalCategoryView
    {
        protected Coroutine showHideAnimCoroutine;
        protected CanvasGroup canvasGroup;

        public virtual void Show()
        {
            // Stops a fade that is still running, so a quick Show after a Hide does not leave two
            // coroutines writing the same alpha.
            if (showHideAnimCoroutine != null)
            {
                StopCoroutine(showHideAnimCoroutine);
            }

            showHideAnimCoroutine =
                StartCoroutine(MainMenuApplication.Instance.CommonFunctions.ShowCanvasGroup(canvasGroup,
                    AnimTransitionLength));
        }

        public virtual void Hide()
        {
            if (showHideAnimCoroutine != null)
            {
                StopCoroutine(showHideAnimCoroutine);
            }

            showHideAnimCoroutine =
                StartCoroutine(MainMenuApplication.Instance.CommonFunctions.HideCanvasGroup(canvasGroup,
                    AnimTransitionLength));
        }

        /// <summary>
        /// This is static, so one duration serves every category view.
        /// </summary>
        public static float AnimTransitionLength { get; set; }

        protected abstract void SetCanvasGroup();

        protected virtual void BindGameObjects()
        {
            SetCanvasGroup();
        }

        protected virtual void Awake()
        {
            BindGameObjects();

            if (canvasGroup == null)
            {
                Debug.LogWarning("canvasGroup wasn't inited, category view willn't work correctly!");
            }
        }
        
        /// <summary>
        /// Each time an instance is constructed, the shared static duration is reset to 0.2
        /// seconds, which overwrites any value set earlier.
        /// </summary>
        public ArsenalCategoryView()
        {
            AnimTransitionLength = 0.2f;
        }
    }
}
