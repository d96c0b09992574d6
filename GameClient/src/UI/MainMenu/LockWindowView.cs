/*
 * Blocking overlay with a message. Enabling shows the lock image and label, and the Animator bool
 * "enabled" drives the animated part: it turns on at once, after a delay, or not at all for the
 * bare Enable. Disable hides the image, cancels any pending delayed start and turns the animator
 * bool off.
 */
using GameClient.UI.MainMenu;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu
{
    public sealed class LockWindowView : MonoBehaviour, IReferencingObject
    {
        public bool Enabled { get {return lockImage.enabled; } }
        private Animator animator;
        private Image lockImage;
        private Text lockLabel;
        public void InitReferences()
        {
        }

        void Awake()
        {
            animator = GetComponent<Animator>();
            lockImage = GetComponent<Image>();
            lockLabel = transform.FindChildComponent<Text>("LockObjects*/Text*");
        }
        public void Enable(string lockMessage, float timeToShowMessage)
        {
            lockImage.enabled = true;
            lockLabel.text = lockMessage;
            // The animator turns on only after timeToShowMessage seconds, through LockCounter.
            // Calling Disable before then stops the coroutine, so the animation never starts.
            StartCoroutine(LockCounter(timeToShowMessage));
        }
        public void Enable(string lockMessage)
        {
            lockImage.enabled = true;
            lockLabel.text = lockMessage;
            animator.SetBool("enabled", true);
        }
        public void Enable()
        {
            lockImage.enabled = true;
        }
        public void Disable()
        {
            lockImage.enabled = false;
            StopAllCoroutines();
            animator.SetBool("enabled", false);
        }
        IEnumerator LockCounter(float time)
        {
            yield return new WaitForSeconds(time);
            animator.SetBool("enabled", true);
        }
    }
}
