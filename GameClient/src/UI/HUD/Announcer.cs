/*
 * Drives one fading HUD announcement label through an Idle, Show, Wait, Hide cycle that Update
 * advances every frame, with actionTime as the shared timer for each phase. While idle or waiting,
 * CheckState reads the match state to choose a message: a respawn countdown, a final countdown
 * near the end, per-minute score commentary, or a note when the lead changes sides. Show and Hide
 * only animate the CanvasGroup alpha and hand over to the next phase, while Wait decides whether a
 * message may time out. CheckState tests match end first, then respawn, then the final countdown,
 * then scheduled and lead messages.
 */
using UnityEngine;
using UnityEngine.UI;
using Common.Game;
using Common.Debug;
using GameClient.UI.HUD;

namespace GameClient.UI.HUD {
    public class Announcer : MonoBehaviour
    {
        /// <summary>
        /// Seconds spent fading in, and separately seconds spent fading out.
        /// </summary>
        public float showHideTime = 0.5f;
        /// <summary>
        /// Seconds a Default or Scheduled message stays fully visible; Respawn and FinalCountDown
        /// messages ignore it.
        /// </summary>
        public float waitTime = 2;
        private Text label;
        private CanvasGroup canvasGroup;

        /// <summary>
        /// Last lead that was announced; Hide never overwrites it with Draw, so a lead that falls
        /// to a draw and returns to the same side is not announced again.
        /// </summary>
        private LeadState prevLeadState = LeadState.Draw;
        private LeadState leadState = LeadState.Draw;

        /// <summary>
        /// Phase that Update dispatches on; it starts Idle with the label fully transparent.
        /// </summary>
        private State state = State.Idle;
        /// <summary>
        /// Seconds since the current phase began; Update adds deltaTime in every state, and each
        /// transition resets it.
        /// </summary>
        private float actionTime = 0f;
        private MessageType messageType = MessageType.Default;
        /// <summary>
        /// Highest whole match minute already handled, so each new minute triggers
        /// ShowScheduledMessage once.
        /// </summary>
        private int minute = 0;
        /// <summary>
        /// After UpdateScore this holds the local player's team score and slytherinScore the
        /// opposing score, whichever team the player is on.
        /// </summary>
        private int gryffindorScore = 0;
        private int slytherinScore = 0;
        /// <summary>
        /// Set by the minute-3 message so Hide follows it straight away with the crucial-minute
        /// message.
        /// </summary>
        private bool showLastMessage = false;

        private void Awake()
        {
            label = transform.Find("Text").GetComponent<Text>(); 
            canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0;
        }

        private void Update()
        {
            actionTime += Time.deltaTime;

            switch (state)
            {
                case State.Idle:
                    CheckState();
                    break;

                case State.Show:
                    Show();
                    break;

                // CheckState keeps running while a message is held, so countdown text stays
                // current and respawn or end-of-match conditions can cut the message short before
                // Wait applies its timeout.
                case State.Wait:
                    CheckState();
                    Wait();
                    break;

                case State.Hide:
                    Hide();
                    break;
            }
        }

        /// <summary>
        /// Chooses what to announce from the game state; a new message starts only from Idle, while
        /// from Wait it only refreshes countdown or respawn text or forces a hide.
        /// </summary>
        private void CheckState()
        {
            // Once the match has finished nothing new is announced, and a message being held in
            // Wait is sent to Hide.
            if (GameMatch.instance.IsFinished())
            {
                if (state == State.Wait)
                    state = State.Hide;

                return;
            }

            // An active respawn countdown takes over the label and suppresses every other message
            // for this frame.
            if (Respawn())
                return;

            MatchState matchState = new MatchState();
            // Announcements run only while the stored match state exists and is in Gameplay mode.
            if (!GameMatch.instance.gamestate.matchState.matchState.TryGetCopy(Constants.matchStateID, ref matchState) ||
                matchState.matchMode != MatchMode.Gameplay)
                return;

            // Both values are handled as ticks, and the code divides by 30 per second, so 300 is
            // the last 10 seconds and 1800 is one minute.
            int matchDuration = (int) GameMatch.instance.gamestate.matchState.matchSettings.GetCopy(1).matchDuration.ToTicks();
            int timeLeft = matchState.matchModeSwitchTime - GameMatch.instance.gamestate.Time;

            if (state == State.Wait)
            {
                // A held final countdown is hidden once the switch time is reached; until then its
                // text is refreshed with the remaining whole seconds, e.g. 250 ticks left shows 8.
                if (timeLeft <= 0)
                {
                    state = State.Hide;
                    return;
                } else if (timeLeft <= 300)
                {
                    int leftSec = timeLeft/30;
                    label.text = string.Format("{0}: {1}", LocalizationManager.instance.GetLocalizedValue("match_finish"), leftSec);

                    return;
                }
            }
            else
            {
                // Entering the last 300 ticks starts the FinalCountDown message, which Wait never
                // times out, so it stays until timeLeft reaches zero or the match ends.
                if (timeLeft <= 300)
                {
                    int leftSec = timeLeft/30;
                    messageType = MessageType.FinalCountDown;
                    label.text = string.Format("{0}: {1}", LocalizationManager.instance.GetLocalizedValue("match_finish"), leftSec);
                    state = State.Show;
                    return;
                }

                
                // Refreshes leadState before it is compared with prevLeadState below.
                UpdateScore();

                // Elapsed whole minutes, e.g. a 10800-tick match with 9000 ticks left gives (10800
                // - 9000) / 1800 = 1.
                int minute = (matchDuration - timeLeft) / (30 * 60);
                if (minute > this.minute)
                {
                    this.minute = minute;
                    ShowScheduledMessage();
                } else
                {
                    // A lead change is announced only when the side in front differs from the last
                    // announced one and the current state is not a draw.
                    if ((prevLeadState != leadState && leadState != LeadState.Draw))
                    {
                        if (leadState == LeadState.Win)
                            label.text = LocalizationManager.instance.GetLocalizedValue("gryffindor_in_the_lead");
                        else
                            label.text = LocalizationManager.instance.GetLocalizedValue("slytherin_in_the_lead");

                        messageType = MessageType.Default;
                        state = State.Show;
                        actionTime = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Normalises the scores to the local player's point of view and derives leadState from the
        /// difference, which must reach 200 points to count as a lead.
        /// </summary>
        private void UpdateScore()
        {
            // Without a local client ID or a matching client row, the stored scores are kept and
            // only leadState is recomputed from them.
            if (GameMatch.instance.localClientID != 0)
            {
                Client localClient = new Client();

                if (GameMatch.instance.gamestate.tables.client.TryGetCopy(GameMatch.instance.localClientID, ref localClient))
                {
                    int gryffindorScore = GameMatch.instance.gamestate.matchState.teamScore.GetCopy((int)TeamType.Gryffindor).score;
                    int slytherinScore = GameMatch.instance.gamestate.matchState.teamScore.GetCopy((int)TeamType.Slytherin).score;

                    // For a player on the other team the two values are swapped, so the fields
                    // read as own team first, then opponent.
                    if (localClient.team == (int)TeamType.Gryffindor)
                    {
                        this.gryffindorScore = gryffindorScore;
                        this.slytherinScore = slytherinScore;
                    } else
                    {
                        this.gryffindorScore = slytherinScore;
                        this.slytherinScore = gryffindorScore;
                    }
                }
            }

            // For example, own 950 against 700 gives 250, which is Win; 850 against 700 gives 150,
            // which is Draw.
            if (gryffindorScore - slytherinScore >= 200)
            {
                leadState = LeadState.Win;
            } else if (gryffindorScore - slytherinScore <= -200)
            {
                leadState = LeadState.Lose;
            } else
            {
                leadState = LeadState.Draw;
            }
        }

        /// <summary>
        /// Runs the respawn countdown message and reports whether it took over the announcer this
        /// frame; returning false lets CheckState go on to other messages.
        /// </summary>
        private bool Respawn()
        {
            GameMatchBase.LocalInput gamestateInput = GameMatch.instance.localInput;
            // When a respawn has already been requested, the match is over, or
            // StartMatch.isUserRespawned is false, a held Respawn message is sent to Hide.
            if (gamestateInput.respawn || GameMatch.instance.IsFinished() || !StartMatch.isUserRespawned)
            {
                if (messageType == MessageType.Respawn && state == State.Wait)
                {
                    state = State.Hide;
                    actionTime = 0;
                }

                return false;
            }

            int respawnTime = GameMatch.instance.GetRespawnTime();

            // A negative respawn time means no countdown is running, so a held Respawn message is
            // dismissed.
            if (respawnTime < 0)
            {
                if (messageType == MessageType.Respawn && state == State.Wait)
                {
                    state = State.Hide;
                    actionTime = 0;
                }

                return false;
            }
            else
            {
                // Only an idle announcer starts a new Show; if another message is waiting, its
                // label is replaced in place and marked as Respawn, which Wait never times out.
                if (state == State.Idle)
                    state = State.Show;

                messageType = MessageType.Respawn;

                // Converts the remaining ticks to seconds through Tick.inverseRate with
                // truncation, so the tap prompt appears once less than a whole second remains.
                int deathCounter = (int)(respawnTime * Tick.inverseRate);
                bool showMessage = deathCounter > 0;
                if (showMessage)
                {
                    label.text = LocalizationManager.instance.GetLocalizedValue("RespawnAfter") + deathCounter;
                }
                else 
                {
                    label.text = LocalizationManager.instance.GetLocalizedValue("Tap") + " " + LocalizationManager.instance.GetLocalizedValue("ToRevive");
                }

                // After the countdown has run out, holding mouse button 0 or any touch requests a
                // respawn; on the next check Respawn sees the flag and hides the message.
                if(!showMessage)
                {
                    bool tap = Input.GetMouseButton(0);
                    bool touch = Input.touchCount > 0;
                    if(tap || touch)
                    {
                        GameMatch.instance.localInput.respawn = true;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Starts a Scheduled message for the minute just reached; each minute's text is picked by
        /// score difference bands checked in order: at most -800, at most -300, below 0, at least
        /// 800, at least 300, above 0, then exactly 0.
        /// </summary>
        private void ShowScheduledMessage()
        {
            actionTime = 0;
            messageType = MessageType.Scheduled;
            state = State.Show;

            // Minutes other than 1 to 3 still enter Show but leave the previous label text
            // unchanged.
            switch (minute)
            {
                case 1:
                    if (gryffindorScore - slytherinScore <= -800)
                        label.text = LocalizationManager.instance.GetLocalizedValue("enemies_in_the_lead");
                    else if (gryffindorScore - slytherinScore <= -300)
                        label.text = LocalizationManager.instance.GetLocalizedValue("we_fall_behind");
                    else if (gryffindorScore - slytherinScore < 0)
                        label.text = LocalizationManager.instance.GetLocalizedValue("they_outrun_us");
                    else if (gryffindorScore - slytherinScore >= 800)
                        label.text = LocalizationManager.instance.GetLocalizedValue("we_ve_got_advantage");
                    else if (gryffindorScore - slytherinScore >= 300)
                        label.text = LocalizationManager.instance.GetLocalizedValue("good_start");
                    else if (gryffindorScore - slytherinScore > 0)
                        label.text = LocalizationManager.instance.GetLocalizedValue("we_outrun_them");
                    else
                        label.text = LocalizationManager.instance.GetLocalizedValue("one_minute_passed");
                    break;
                case 2:
                    if (gryffindorScore - slytherinScore <= -800)
                        label.text = LocalizationManager.instance.GetLocalizedValue("enemy_is_far_ahead_fight_back");
                    else if (gryffindorScore - slytherinScore <= -300)
                        label.text = LocalizationManager.instance.GetLocalizedValue("we_are_behind_catch_up");
                    else if (gryffindorScore - slytherinScore < 0)
                        label.text = LocalizationManager.instance.GetLocalizedValue("we_are_not_far_ahead");
                    else if (gryffindorScore - slytherinScore >= 800)
                        label.text = LocalizationManager.instance.GetLocalizedValue("we_control_the_battle");
                    else if (gryffindorScore - slytherinScore >= 300)
                        label.text = LocalizationManager.instance.GetLocalizedValue("we_are_ahead_dont_relax");
                    else if (gryffindorScore - slytherinScore > 0)
                        label.text = LocalizationManager.instance.GetLocalizedValue("they_are_not_far_ahead");
                    else
                        label.text = LocalizationManager.instance.GetLocalizedValue("we_are_equal_fight");

                    break;
                case 3:
                    if (gryffindorScore - slytherinScore <= -800)
                        label.text = LocalizationManager.instance.GetLocalizedValue("enemy_is_far_ahead_make_effort");
                    else if (gryffindorScore - slytherinScore <= -300)
                        label.text = LocalizationManager.instance.GetLocalizedValue("enemy_in_the_lead_catch_up");
                    else if (gryffindorScore - slytherinScore < 0)
                        label.text = LocalizationManager.instance.GetLocalizedValue("they_are_not_far_ahead_catch_up");
                    else if (gryffindorScore - slytherinScore >= 800)
                        label.text = LocalizationManager.instance.GetLocalizedValue("enemy_is_far_behind");
                    else if (gryffindorScore - slytherinScore >= 300)
                        label.text = LocalizationManager.instance.GetLocalizedValue("we_are_ahead");
                    else if (gryffindorScore - slytherinScore > 0)
                        label.text = LocalizationManager.instance.GetLocalizedValue("we_are_ahead_but_not_too_far");
                    else
                        label.text = LocalizationManager.instance.GetLocalizedValue("competotors_are_equal");

                    // Queues the crucial-minute follow-up that Hide displays right after this
                    // message fades out.
                    showLastMessage = true;
                    break;
            }
        }

        /// <summary>
        /// Fades in on an ease-out curve, alpha = i(2 - i), so halfway through (i = 0.5) alpha is
        /// 0.75; it then snaps to 1 and moves to Wait.
        /// </summary>
        private void Show()
        {
            if (actionTime >= showHideTime)
            {
                canvasGroup.alpha = 1;
                actionTime = 0;
                state = State.Wait;
            } else
            {
                float i =  actionTime / showHideTime;
                canvasGroup.alpha = i*(2-i);
            }
        }

        /// <summary>
        /// Only Default and Scheduled messages time out here; Respawn and FinalCountDown messages
        /// stay until CheckState sends them to Hide.
        /// </summary>
        private void Wait()
        {
            if (actionTime >= waitTime && messageType != MessageType.Respawn && messageType != MessageType.FinalCountDown)
            {
                actionTime = 0;
                state = State.Hide;
            }
        }

        /// <summary>
        /// Fades out with alpha = 1 - i squared, e.g. 0.75 at the halfway point, then updates
        /// prevLeadState and returns to Idle or starts the queued crucial-minute message.
        /// </summary>
        private void Hide()
        {
            if (actionTime >= showHideTime)
            {
                canvasGroup.alpha = 0;
                actionTime = 0;

                // If a Default message ends while prevLeadState already equals a real lead,
                // prevLeadState is flipped to the other side, so the next Idle check sees a
                // difference and can announce that lead again.
                if (prevLeadState == leadState && leadState != LeadState.Draw && messageType == MessageType.Default)
                {
                    prevLeadState = leadState == LeadState.Win ? LeadState.Lose : LeadState.Win;
                } else if (leadState != LeadState.Draw)
                {
                    prevLeadState = leadState;
                }

                // The queued message goes straight to Show without passing through Idle, so
                // CheckState does not run between the two messages.
                if (showLastMessage)
                {
                    label.text = LocalizationManager.instance.GetLocalizedValue("crucial_minute");
                    state = State.Show;
                    showLastMessage = false;
                } else
                    state = State.Idle;
            } else {
                float i =  actionTime / showHideTime;
                canvasGroup.alpha = 1 - i*i;
            }
        }

        /// <summary>
        /// Phases of the announcement cycle; Update handles each one differently.
        /// </summary>
        private enum State
        {
            Idle,
            Show,
            Wait,
            Hide
        }

        /// <summary>
        /// Kind of message on screen; Wait uses it to decide whether the message may time out.
        /// </summary>
        private enum MessageType
        {
            Default,
            Respawn,
            Scheduled,
            FinalCountDown
        }

        /// <summary>
        /// Lead of the local player's team as set by UpdateScore; Win and Lose need a margin of at
        /// least 200 points.
        /// </summary>
        private enum LeadState
        {
            Draw,
            Win,
            Lose
        }
    }
}
