/*
 * Drives the end-of-match window. Update polls LobbyNet until a successful finish table for the
 * current match exists once the match has finished or the game server timed out, re-requesting at
 * most every 1.5 s and returning to the main menu after too many tries; it then works out the
 * local team and result, instantiates the window prefab and starts ShowWindow once. ShowWindow
 * chains coroutine delays through the win/lose label to the statistics screen, whose continue
 * button leads to the reward screen, whose back button leads back again. Award amounts arrive
 * separately through FillAwardInfo, and the continue button appears only once both the award and
 * the statistics step have arrived. Init must be called first to build the shared delegate that
 * fills the team lists.
 */
namespace GameClient.UI.HUD
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using GameClient.Analytics;
    using GameClient.Audio;
    using GameClient.Loaders;
    using GameClient.Network;
    using GameClient.UI.MainMenu;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;
    using ES;
    using Common.Game;
    using LobbyProtocol = Common.Lobby.Protocol;

    public sealed class MatchResultScreen : MonoBehaviour
    {
        /// <summary>
        /// Factor applied to awards for subscribers; non-subscribers see the doubled amounts as a
        /// preview in the VIP panel.
        /// </summary>
        private const int VIP_REWARD_MULTIPLIER = 2;
        /// <summary>
        /// Weight given to each death when ordering players in a team list; e.g. score 500 with 2
        /// deaths sorts as 300.
        /// </summary>
        private const int POINTS_PER_KILL = 100;

        /// <summary>
        /// Set by the first Awake only; a later instance removes its own component and leaves this
        /// reference as it is.
        /// </summary>
        public static MatchResultScreen instance;
        private bool isLocalPlayerWin;
        private bool adViewed;
        /// <summary>
        /// Turns Update into a no-op once the window has been built or the scene is being left, so
        /// setup runs only once.
        /// </summary>
        private bool disableUpdate;
        /// <summary>
        /// With continueButtonTimeCame and awardInfoFilled this forms a two-sided handshake: the
        /// award callback and the statistics step each check the other's flag, so whichever comes
        /// last spawns the continue button, and this flag keeps FillAwardInfo from spawning it
        /// again.
        /// </summary>
        private bool continueButtonSpawned;
        private bool continueButtonTimeCame;
        private bool awardInfoFilled;
        //Composition components
        private MatchResultLabelObject matchResultLabelObject;
        private TeamStatisticsObject alliesTeamStatsObject;
        private TeamStatisticsObject enemiesTeamStatsObject;
        private TeamResultsObject teamResultsObject;
        private RewardInfoObject rewardInfoObject;
        private RewardInfoVipObject rewardInfoVipObject;
        private IObjectConcealer deviderTopConcealer;
        private IObjectConcealer deviderBotConcealer;

        //Cache components
        private CanvasGroup canvasGroup;
        private Animation backButtonAnimation;
        private Animation continueButtonAnimation;
        private Animation awardReceivingTextAnim;
        private Animation anim;
        private Button backButton;
        private Button continueButton;
        private Text continueButtonLabel;
        /// <summary>
        /// Award totals summed by FillAwardInfo; for subscribers they already include the doubling.
        /// </summary>
        private int receivedCurrencyAmount;
        private int receivedExperienceAmount;

        //Localized values
        private string continueLocalizedString;
        private string toBaseLocalizedString;
        private string vipRewardHeaderLocalizedStr;
        private string rewardHeaderLocalizedStr;

        /// <summary>
        /// Read from the game state right after ShowWindow starts; ShowWindow only reaches the
        /// statistics screen through a delayed coroutine, so they are set before they are used.
        /// </summary>
        private int alliesTotalScore;
        private int enemiesTotalScore;
        /// <summary>
        /// Team numbers 1 or 2 taken from the finish table; they keep their previous values, 0 on
        /// first use, when the local client ID is 0.
        /// </summary>
        private ulong localPlayerTeam;
        private ulong enemiesTeam;
        /// <summary>
        /// Built once by Init from the given QueryExecutor; it must exist before the statistics
        /// step of ShowWindow runs, because it is invoked there without a null check.
        /// </summary>
        private static Action<TeamStatisticsObject, ulong> fillMatchResultInfo;

        /// <summary>
        /// Makes the level-up popups appear only on the first visit to the reward screen; going
        /// back and returning does not repeat them.
        /// </summary>
        private bool wasRewardScreenShowed;
        private const string PREFAB_PATH = "Prefabs/UI/HUD/MatchResultWindow";

        public static void Init(QueryExecutor queryExecutor)
        {
            // Later calls keep the first delegate, so the first QueryExecutor passed is the one
            // used.
            if (fillMatchResultInfo == null)
            {
                fillMatchResultInfo = MakeProcessorFillMatchResultInfo(queryExecutor);
            }
        }

        /// <summary>
        /// Called by LobbyNet when the award arrives. Each received award names a bundle; every
        /// bundle-content row for that bundle adds its item amount times the award amount, rounded,
        /// to experience or soft currency, e.g. 50 experience awarded with amount 2 adds 100. Other
        /// items are ignored, and totals are reset first so a repeated callback does not
        /// accumulate.
        /// </summary>
        private void FillAwardInfo(LobbyProtocol.L2C.MatchAward matchAward)
        {
            receivedCurrencyAmount = 0;
            receivedExperienceAmount = 0;

            foreach (LobbyProtocol.L2C.MatchAwardInfo t in matchAward.receivedAwards)
            {
                foreach (var t1 in LobbyNet.instance.Items.bundleContent.data)
                {
                    if (t1.bundle == t.bundle)
                    {
                        if (t1.item == ItemsManager.Instance.ExperienceId)
                            receivedExperienceAmount += Mathf.RoundToInt(t1.amount * t.amount);
                        else if (t1.item == ItemsManager.Instance.SoftCurrencyId)
                            receivedCurrencyAmount += Mathf.RoundToInt(t1.amount * t.amount);
                    }
                }
            }

            // If the statistics step already ran, the award was the last missing piece, so the
            // continue button is shown now.
            if (!continueButtonSpawned && continueButtonTimeCame)
            {
                SpawnContinueButton();
            }

            // bonus for VIP
            if (LobbyNet.instance.CurrentProfile.GetSubscriptionStatus() == 2UL)
            {
                // The stored totals include the subscriber bonus, which ShowRewardScreen relies on
                // when building the VIP preview.
                receivedCurrencyAmount *= VIP_REWARD_MULTIPLIER;
                receivedExperienceAmount *= VIP_REWARD_MULTIPLIER;
            }

            awardInfoFilled = true;
        }

        /// <summary>
        /// PlayNow starts both clips immediately instead of after the current one: the continue
        /// button scales in and the award-receiving text hides.
        /// </summary>
        private void SpawnContinueButton()
        {
            continueButtonAnimation.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.PlayNow);
            awardReceivingTextAnim.PlayQueued(CommonAnimations.HideGraphic.ToString(), QueueMode.PlayNow);
            continueButtonSpawned = true;
        }

        /// <summary>
        /// Registers the singleton, caches the localized strings and subscribes to award
        /// notifications before any match data is handled; a duplicate destroys only its own
        /// component.
        /// </summary>
        private void Awake()
        {
            if (instance != null)
            {
                Destroy(this);
                return;
            }

            instance = this;

            GetLocalizedTexts();

            LobbyNet.instance.onMatchAwardReceivedCallback += FillAwardInfo;
        }

        /// <summary>
        /// Unsubscribing keeps LobbyNet from calling into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }

            LobbyNet.instance.onMatchAwardReceivedCallback -= FillAwardInfo;
        }

        /// <summary>
        /// Instantiates the window prefab under this object and looks up its parts by child path.
        /// The window starts transparent and ignores clicks until ShowWindow animates it in.
        /// </summary>
        private void BindGameObjects()
        {
            Transform instantiate = Instantiate(Resources.Load<Transform>(PREFAB_PATH));
            instantiate.SetParent(transform, false);
            matchResultLabelObject = instantiate.FindChildComponent<MatchResultLabelObject>("MatchResultLabelObject");
            alliesTeamStatsObject = instantiate.FindChildComponent<TeamStatisticsObject>("PlayerList1");
            enemiesTeamStatsObject = instantiate.FindChildComponent<TeamStatisticsObject>("PlayerList2");
            teamResultsObject = instantiate.FindChildComponent<TeamResultsObject>("TeamResultsObject");
            rewardInfoObject = instantiate.FindChildComponent<RewardInfoObject>("RewardInfoObjects/RewardInfoObject");
            rewardInfoVipObject = instantiate.FindChildComponent<RewardInfoVipObject>("RewardInfoObjects/RewardInfoVipObject");
            backButton = instantiate.FindChildComponent<Button>("BackButton");
            continueButton = instantiate.FindChildComponent<Button>("ContinueButton");
            continueButtonLabel = continueButton.transform.FindChildComponent<Text>("Text");
            awardReceivingTextAnim = instantiate.FindChildComponent<Animation>("AwardReceivingText");

            backButtonAnimation = backButton.GetComponent<Animation>();
            continueButtonAnimation = continueButton.GetComponent<Animation>();
            anim = instantiate.GetComponent<Animation>();
            canvasGroup = instantiate.GetComponent<CanvasGroup>();
            deviderTopConcealer = new SimpleObjectConcealer(instantiate.Find("Background/DeviderTop").gameObject);
            deviderBotConcealer = new SimpleObjectConcealer(instantiate.Find("Background/DeviderBot").gameObject);

            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
        }

        private void GetLocalizedTexts()
        {
            toBaseLocalizedString = LocalizationManager.instance.GetLocalizedValue("ToBase");
            continueLocalizedString = LocalizationManager.instance.GetLocalizedValue("Continue");
            vipRewardHeaderLocalizedStr = LocalizationManager.instance.GetLocalizedValue("VipRewardObjectHeader");
            rewardHeaderLocalizedStr = LocalizationManager.instance.GetLocalizedValue("RewardObjectHeader");
        }

        /// <summary>
        /// Sequences the intro by accumulating delayTime: fade-in length plus 0.5 s, then the win
        /// or lose label, then its move-up, then the team lists and statistics screen. E.g. a 1 s
        /// fade, 0.8 s label and 0.5 s move-up put the statistics at 2.8 s. StopAllCoroutines first
        /// cancels earlier pending steps.
        /// </summary>
        private void ShowWindow()
        {
            StopAllCoroutines();

            anim.PlayQueued(CommonAnimations.ShowCanvasGroup.ToString(), QueueMode.PlayNow);
            float delayTime = anim[CommonAnimations.ShowCanvasGroup.ToString()].length + 0.5f;
            if (isLocalPlayerWin)
            {
                InvokeDelayed(matchResultLabelObject.ShowWinImage, delayTime);
            }
            else
            {
                InvokeDelayed(matchResultLabelObject.ShowLoseImage, delayTime);
            }
            delayTime += matchResultLabelObject.ShowAnimLength;

            InvokeDelayed(() =>
            {
                matchResultLabelObject.MoveUp(isLocalPlayerWin);
            }, delayTime);
            delayTime += matchResultLabelObject.MoveUpAnimLength;

            InvokeDelayed(() =>
            {

                // Lists are filled only now, when the team numbers are known.
                fillMatchResultInfo(alliesTeamStatsObject, localPlayerTeam);
                fillMatchResultInfo(enemiesTeamStatsObject, enemiesTeam);

                ShowStatisticsScreen();
                // Mirrors the check in FillAwardInfo: if the award arrived first, the button
                // appears here.
                continueButtonTimeCame = true;
                if (awardInfoFilled)
                {
                    SpawnContinueButton();
                }
            }, delayTime);

            // Clicks are enabled after 0.5 s, independent of the longer chain above.
            InvokeDelayed(() =>
            {
                canvasGroup.blocksRaycasts = true;
            }, 0.5f);
        }

        /// <summary>
        /// Shows team totals, then both player lists after the totals animation, sliding in from
        /// opposite sides. It is also where the reward screen's back button leads, so it rebinds
        /// the continue button each time to open the reward screen. StopAllCoroutines cancels
        /// delayed actions still pending, such as those queued by ShowWindow or the ad callback.
        /// </summary>
        private void ShowStatisticsScreen()
        {
            StopAllCoroutines();
            deviderBotConcealer.Show();
            deviderTopConcealer.Show();

            teamResultsObject.Show(alliesTotalScore, enemiesTotalScore);
            float delayTime = teamResultsObject.SpawnAnimLength;

            alliesTeamStatsObject.linesSpawnDirection = PlayerStatisticsLine.LineSpawnDirection.Left;
            InvokeDelayed(() =>
            {
                alliesTeamStatsObject.Show();
            }, delayTime);

            enemiesTeamStatsObject.linesSpawnDirection = PlayerStatisticsLine.LineSpawnDirection.Right;
            InvokeDelayed(() =>
            {
                enemiesTeamStatsObject.Show();
            }, delayTime);

            continueButtonLabel.text = continueLocalizedString;
            // Listeners are removed first because the reward screen reuses this button for
            // returning to the main menu.
            continueButton.onClick.RemoveAllListeners();
            continueButton.onClick.AddListener(() =>
            {
                AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
                deviderBotConcealer.Hide();
                deviderTopConcealer.Hide();
                alliesTeamStatsObject.Hide();
                enemiesTeamStatsObject.Hide();
                teamResultsObject.Hide();
                ShowRewardScreen();
            });
        }

        /// <summary>
        /// Builds both reward panels. A subscriber sees only the VIP panel, with the real, already
        /// doubled totals; others see the real totals in the regular panel and a doubled preview in
        /// the VIP panel, e.g. 100 experience shown as 200. The VIP panel is active for subscribers
        /// or after an ad was watched.
        /// </summary>
        private void ShowRewardScreen()
        {
            bool isVip = LobbyNet.instance.CurrentProfile.GetSubscriptionStatus() == 2UL;

            if (isVip)
            {
                rewardInfoObject.gameObject.SetActive(false);
            }

            int exp = receivedExperienceAmount;
            int curr = receivedCurrencyAmount;

            if (!isVip)
            {
                exp *= VIP_REWARD_MULTIPLIER;
                curr *= VIP_REWARD_MULTIPLIER;
            }

            rewardInfoObject.gameObject.SetActive(!isVip);

            // Assigned only once, so revisiting the screen does not replace it. Watching the ad
            // hides the regular panel, deactivates it after its hide animation, and lets the VIP
            // panel show a level-up when its doubled experience reaches a different level.
            if (rewardInfoVipObject.onAdFinished == null)
                rewardInfoVipObject.onAdFinished = () =>
                {
                    adViewed = true;
                    rewardInfoObject.Hide();
                    InvokeDelayed(() =>
                    {
                        rewardInfoObject.gameObject.SetActive(false);
                    }, rewardInfoObject.HideAnimLength);

                    if (rewardInfoObject.LastReceivedLevel != rewardInfoVipObject.LastReceivedLevel)
                    {
                        rewardInfoVipObject.ShowLevelUpWindow = true;
                    }
                };

            rewardInfoVipObject.Init(vipRewardHeaderLocalizedStr, curr, exp);
            rewardInfoVipObject.SetState(isVip || adViewed ? ActivityState.Active : ActivityState.NotActive);

            // lastExp is the experience before this match: profile experience minus the stored
            // award. E.g. profile 1200 and award 100 give 1100; a non-subscriber's VIP bar then
            // runs from 1100 to 1300 and the regular bar from 1100 to 1200.
            int lastExp = LobbyNet.instance.CurrentProfile.Experience - receivedExperienceAmount;
            int currExp = lastExp + exp;
            rewardInfoVipObject.InitLevelProgressbar(lastExp, currExp);
            rewardInfoObject.InitLevelProgressbar(lastExp, LobbyNet.instance.CurrentProfile.Experience);

            rewardInfoVipObject.Show();

            if (!isVip)
            {
                rewardInfoObject.Init(rewardHeaderLocalizedStr, receivedCurrencyAmount, receivedExperienceAmount);
                rewardInfoObject.ShowLevelUpWindow = !wasRewardScreenShowed;
                // adViewed keeps the regular panel hidden once the ad was watched.
                if (!adViewed && !isVip)
                {
                    rewardInfoObject.Show();
                }
            }

            // Only one panel shows the level-up popup, the regular one taking precedence, and only
            // on the first visit.
            rewardInfoVipObject.ShowLevelUpWindow = !wasRewardScreenShowed && !rewardInfoObject.ShowLevelUpWindow;

            backButtonAnimation.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.PlayNow);
            backButton.onClick.RemoveAllListeners();
            backButton.onClick.AddListener(() =>
            {
                AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
                rewardInfoObject.Hide();
                rewardInfoVipObject.Hide();
                // PlayMode.StopAll stops the button's other clips so the hide does not blend with
                // the show animation.
                backButtonAnimation.PlayQueued(CommonAnimations.HideCanvasGroupScale.ToString(), QueueMode.PlayNow, PlayMode.StopAll);
                ShowStatisticsScreen();
            });

            continueButtonLabel.text = toBaseLocalizedString;
            continueButton.onClick.RemoveAllListeners();
            continueButton.onClick.AddListener(() =>
            {
                AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
                SceneLoader.LoadScene("MainMenu", SceneLoader.SceneType.MainMenu);
            });

            wasRewardScreenShowed = true;
        }

        /// <summary>
        /// Runs the action once after delayTime seconds as a coroutine on this component, so
        /// StopAllCoroutines cancels it and deactivating the object stops it.
        /// </summary>
        private void InvokeDelayed(Action action, float delayTime)
        {
            StartCoroutine(InvokeDelayedIEnumerator(action, delayTime));
        }

        /// <summary>
        /// Polls every frame until the finish table for the current match is present and
        /// successful, then builds the window once.
        /// </summary>
        private void Update()
        {
            if (disableUpdate)
                return;
            if (LobbyNet.instance.LastMatchFinishTable == null ||
                LobbyNet.instance.LastMatchFinishTable.matchId != LobbyNet.instance.CurrentMatchId ||
                !LobbyNet.instance.LastMatchFinishTable.success)
            {
                // Requests are made only after the match ended or the game server timed out.
                if (!GameMatch.instance.GsTimeout && !GameMatch.instance.IsFinished())
                    return;

                // Throttles requests to one per 1.5 s measured from LastMatchFinishTableTime.
                var timeDiff = DateTime.Now - LobbyNet.instance.LastMatchFinishTableTime;
                if (timeDiff < TimeSpan.FromSeconds(1.5))
                    return;

                var requestRetryCount = LobbyNet.instance.LastMatchFinishTableRequestTryCount;
                // After more than two tries the screen gives up and returns to the main menu;
                // disableUpdate keeps the scene load from repeating.
                if (requestRetryCount > 2)
                {
                    disableUpdate = true;
                    SceneLoader.LoadScene("MainMenu", SceneLoader.SceneType.MainMenu);
                    return;
                }

                LobbyNet.instance.SendMatchFinishInfoRequest();
                return;
            }

            // Even with a valid table, the window waits for the match end or a timeout.
            if ((!GameMatch.instance.IsFinished() && !GameMatch.instance.GsTimeout) ||
                LobbyNet.instance.LastMatchFinishTable.matchId != LobbyNet.instance.CurrentMatchId)
                return;

            // The window's buttons need an EventSystem, so one is created if the scene has none.
            if (FindObjectOfType<EventSystem>() == null)
            {
                var go = new GameObject("EventSystem");
                go.AddComponent<EventSystem>();
                go.AddComponent<StandaloneInputModule>();
            }

            MainCanvas.HideLoadingScreen();

            ulong matchId = 0;
            matchId = LobbyNet.instance.LastMatchFinishTable.matchId;
            if (!disableUpdate && LobbyNet.instance.CurrentMatchId == matchId)
            {
                GameMatch.instance.GetAvatarManager().DisableCamera();

                ClientAnalytics.instance.SendEvent(
                    new GameEvent("matchFinish")
                        .AddParam("match", LobbyNet.instance.CurrentMatchId)
                        .AddParam("duration", GameMatch.instance.GetMatchSeconds())
                );

                disableUpdate = true;
                int score1 = LobbyNet.instance.LastMatchFinishTable.score1;
                int score2 = LobbyNet.instance.LastMatchFinishTable.score2;
                Common.MatchFinishUserInfo userInfo = default(Common.MatchFinishUserInfo);
                // Without a row for the local user there is nothing to show, so the client leaves
                // for the main menu.
                if (!LobbyNet.instance.LastMatchFinishTable.matchFinishUserInfo.TryGetCopy(LobbyNet.instance.CurrentProfile.UserId, ref userInfo))
                {
                    disableUpdate = true;
                    SceneLoader.LoadScene("MainMenu", SceneLoader.SceneType.MainMenu);
                    return;
                }

                if (GameMatch.instance.localClientID != 0)
                {
                    localPlayerTeam = userInfo.team;
                    enemiesTeam = localPlayerTeam == 1 ? 2UL : 1;
                }
                // Ties count as a win: with scores 3 and 3 both team 1 and team 2 win. With the
                // team left at 0 the result is a loss.
                isLocalPlayerWin = localPlayerTeam == 1 && score1 >= score2 ||
                                   localPlayerTeam == 2 && score2 >= score1;

                BindGameObjects();
                MiniMapImage.SetDisabled();
                ShowWindow();

                alliesTotalScore = GameMatch.instance.gamestate.matchState.teamScore.GetCopy(localPlayerTeam).score;
                enemiesTotalScore = GameMatch.instance.gamestate.matchState.teamScore.GetCopy(enemiesTeam).score;
            }
        }

        /// <summary>
        /// Prepares once a query joining each client's score rows with its client record and
        /// account, and returns a closure that, for a given team, collects name, score, kills,
        /// deaths and assists of every matching client, marks the local player, orders them and
        /// passes the array to the list object.
        /// </summary>
        private static Action<TeamStatisticsObject, ulong> MakeProcessorFillMatchResultInfo(QueryExecutor queryExecutor)
        {
            var query = new ES.Query()
                .Join<MatchStateTables>().Components<Common.Game.ClientScore, ClientScore>(ts => ts.totalScore, ts => ts.bestScore)
                .Join<GameStateTables>().Components<Client>(ts => ts.client)
                .Join<Common.UserTables>(ts => ts.client, client => client.user).Components<Common.Account>(ts => ts.account)
                .Prepare(queryExecutor);

            return (statsObj, team) =>
            {
                GameState gs = GameMatch.instance.gamestate;
                var localClient = gs.tables.client.GetCopy(GameMatch.instance.localClientID);
                ulong localTeam = localClient.team;

                var playersStats = new List<PlayerStatisticsLine.PlayerStatistics>();
                query.Exec(gs, gs.matchState, gs.tables, gs.profiles, (GameState gs_, ulong statsId, ref ClientScore totalScore, ref ClientScore bestScore, ulong clientId, ref Client client, ulong userId, ref Common.Account user) =>
                {
                    // Rows from the other team are skipped, so each call fills one list.
                    if (client.team != team)
                        return;

                    bool localPlayerStats = GameMatch.instance.localClientID == clientId;
                    var playerStats = new PlayerStatisticsLine.PlayerStatistics
                    {
                        name = user.login,
                        score = totalScore.score,
                        kills = totalScore.kills,
                        deaths = totalScore.deaths,
                        assists = totalScore.assists,
                        isLocalPlayerStats = localPlayerStats
                    };

                    playersStats.Add(playerStats);
                });

                // sort by (score - 100 * deaths)
                playersStats.Sort((a, b) => (b.score - (b.deaths * POINTS_PER_KILL)).CompareTo(a.score - (a.deaths * POINTS_PER_KILL)));
                statsObj.Init(playersStats.ToArray());
            };
        }

        /// <summary>
        /// Coroutine behind InvokeDelayed; WaitForSeconds uses scaled time, so a time scale of 0
        /// postpones the action.
        /// </summary>
        private IEnumerator InvokeDelayedIEnumerator(Action action, float delayTime)
        {
            yield return new WaitForSeconds(delayTime);
            action.Invoke();
        }
    }
}
