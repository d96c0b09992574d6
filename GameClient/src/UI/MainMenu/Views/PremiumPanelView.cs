/*
 * Shows the player's premium status under the top panel: either a buy button that opens the bank's
 * premium category, or a timer with the remaining time. Start binds the UI, wires the button and
 * sets the initial state from the model. While premium is active, Update re-reads the remaining
 * time about once a second and passes it to SetState. When the time reaches zero, SetState
 * switches back to the buy button and clears the flag, which stops the polling.
 */
namespace GameClient.UI.MainMenu.Views {
    using System;
    using UnityEngine;
    using UnityEngine.UI;

    public sealed class PremiumPanelView : MonoBehaviour {
        private void Start() {
            this.BindGameObjects();
            this.BindInteractiveComponents();
            this.SetState(MainMenuApplication.Instance.Model.PremiumPanelModel.GetPremiumTimeLeft());
        }

        private void BindGameObjects() {
            var playerInfoTransform = MainMenuApplication.Instance.View.TopPanelView.transform;
            this.buyButton = playerInfoTransform.FindChildComponent<Button>("NameObject*/PlayerName*/Premium/Button");
            this.buyButtonConcealer = new SimpleObjectConcealer(this.buyButton.gameObject);

            this.stateObjectConcealer = new SimpleObjectConcealer(playerInfoTransform.Find("NameObject*/PlayerName*/Premium/StateObject").gameObject);
            this.timerLabel = playerInfoTransform.FindChildComponent<Text>("NameObject*/PlayerName*/Premium/StateObject/TimerText");
        }

        private void BindInteractiveComponents() {
            this.buyButton.onClick.AddListener(
                () => { MainMenuApplication.Instance.View.BankView.Open(BankView.ProductCategory.Premium); });
        }

        /// <summary>
        /// A positive time shows the timer and enables the per-second refresh; zero or negative
        /// shows the buy button and stops it. Other code may call this to push a new value.
        /// </summary>
        public void SetState(TimeSpan timeLeft) {
            if (timeLeft > TimeSpan.Zero) {
                this.buyButtonConcealer.Hide();
                this.stateObjectConcealer.Show();
                this.isPremiumEnabled = true;
                this.timerLabel.text = string.Format("{0} {1}", this.premiumText, MainMenuApplication.Instance.View.TimeSpanToString(timeLeft));
            }
            else {
                this.buyButtonConcealer.Show();
                this.stateObjectConcealer.Hide();
                this.isPremiumEnabled = false;
                return;
            }
        }

        private void Update() {
            if (!this.isPremiumEnabled) {
                return;
            }

            // Accumulates frame time and refreshes once more than one second has built up. At 60
            // fps that is about every 61 frames. Resetting to 0 discards the overshoot.
            if ((this.updateTimer += Time.deltaTime) > UPDATE_TIMER_DELTA_TIME) {
                this.updateTimer = 0f;
                TimeSpan premiumTimeLeft = MainMenuApplication.Instance.Model.PremiumPanelModel.GetPremiumTimeLeft();

                this.SetState(premiumTimeLeft);
            }
        }

        private Button buyButton;
        private Text timerLabel;
        private IObjectConcealer buyButtonConcealer;
        private IObjectConcealer stateObjectConcealer;

        private string hoursText;
        private string minutesText;
        private string secondsText;
        private string daysText;
        private string premiumText;
        private string activateText;
        private const float UPDATE_TIMER_DELTA_TIME = 1f;
        private float updateTimer;
        private bool isPremiumEnabled;
    }
}
