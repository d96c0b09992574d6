/*
 * Shows a charge indicator for sniper mode through a static Instance. Callers set the mode, the
 * next allowed shot time and the fire interval, and SetShootState both records whether the shot
 * input is held and reports whether a shot may fire. Update fills or drains progressPercent, caps
 * it while a reload is pending, and maps it to the fill amount and alpha.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD {
public class SniperShootIndicator : MonoBehaviour {

        public static SniperShootIndicator Instance;
        private const float FirstShootSpeed = 4.2f; // units per second
        private const float HideThreshold = 0.3f; // 0.0f to 1.0f

        private CanvasGroup canvasGroup;
        private Image progressImage;
        private float progressPercent;
        private bool shootState;
        private bool sniperModeEnabled;
        private int nextShootTime;
        private float timeToShoot;

        private void Awake() {
            Instance = this;
            canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            progressImage = transform.Find("Progress").GetComponent<Image>();
        }

        private void OnDestroy() {
            Instance = null;
        }

        public void SetSniperMode(bool enabled) {
            sniperModeEnabled = enabled;
        }

        public void SetNextShootTime(int time) {
            nextShootTime = time;
        }

        public void SetFireInterval(float fireRate) {
            // fireRate divided by 60 serves both as the fill rate per second during a reload and
            // as the divisor for the reload cap.
            timeToShoot = fireRate / 60f;
        }

        /// <returns>
        /// Shoot possibility(if indicator is not fully fulfilled)
        /// </returns>
        public bool SetShootState(bool state) {
            shootState = state;

            if (sniperModeEnabled) {
                return progressPercent >= 1f;
            }

            return shootState;

        }

        private void Update() {

            if (sniperModeEnabled) {

                float speed = FirstShootSpeed;
                // Seconds until the next allowed shot: the tick difference times Tick.inverseRate.
                float toFullTime = (nextShootTime - GameMatch.instance.localTime) * Tick.inverseRate;
                if (toFullTime > 0) {
                    speed = timeToShoot;
                    // Caps progress during a reload, e.g. timeToShoot 1.5 with 0.75 s left allows
                    // at most 0.5.
                    progressPercent = Mathf.Min(1f - toFullTime / timeToShoot, progressPercent);
                }

                // With the input held, the bar fills at 4.2 per second when no reload is pending
                // (about 0.24 s from empty); releasing the input drains it at timeToShoot per
                // second.
                progressPercent = Mathf.Clamp01(progressPercent + (shootState ? speed : -timeToShoot) * Time.deltaTime);

            } else {

                progressPercent = 0f;

            }

            // Fully opaque above 0.3 progress, otherwise proportional, e.g. progress 0.15 gives
            // alpha 0.5.
            canvasGroup.alpha = progressPercent > HideThreshold
                ? 1f
                : progressPercent / HideThreshold;

            progressImage.fillAmount = progressPercent;

        }

}
}
