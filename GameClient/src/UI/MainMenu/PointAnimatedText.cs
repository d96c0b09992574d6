/*
 * Animates trailing dots after a Text's content, adding one dot per interval up to a count, then
 * starting over from the bare text, until stopped, which restores the text and the default count
 * and interval.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu
{
    [RequireComponent(typeof(Text))]
    public class PointAnimatedText : MonoBehaviour
    {
        private const int defaultPointsCount = 3;
        private const float defaultDeltaTime = 0.5f;

        private int pointsCount = defaultPointsCount;
        private float deltaTime = defaultDeltaTime;

        private Text animatedText;
        private string animatedString;
        private bool isAnimating;

        private void Awake()
        {
            animatedText = GetComponent<Text>();
        }

        public void StartAnimation()
        {
            // Stopping first puts back the saved text, so dots already shown are not captured into
            // animatedString.
            if (isAnimating)
                StopAnimation();

            animatedString = animatedText.text;

            StopAllCoroutines();
            StartCoroutine(Animation());
        }

        public void StartAnimation(int pointsCount)
        {
            this.pointsCount = pointsCount;
            StartAnimation();
        }

        public void StartAnimation(int pointsCount, float deltaTime)
        {
            this.pointsCount = pointsCount;
            this.deltaTime = deltaTime;
            StartAnimation();
        }

        public void StopAnimation()
        {
            if (isAnimating)
            {
                StopAllCoroutines();

                animatedText.text = animatedString;

                pointsCount = defaultPointsCount;
                deltaTime = defaultDeltaTime;

                isAnimating = false;
            }
        }

        private IEnumerator Animation()
        {
            int pointsNow = 1;
            string currentText = animatedString;

            isAnimating = true;

            while (true)
            {
                // With pointsCount 3 the label shows one, two, then three dots, each held for
                // deltaTime; on the fourth pass the counter exceeds 3, so the counter and working
                // string reset without touching the label, which then goes straight from three
                // dots to one.
                if(pointsNow++ <= pointsCount)
                {
                    currentText += ".";
                    animatedText.text = currentText;

                    yield return new WaitForSeconds (deltaTime);
                }

                else
                {
                    pointsNow = 1;
                    currentText = animatedString;

                    // Waits one frame, so the loop never runs without yielding.
                    yield return null;
                }
            }
        }
    }
}
