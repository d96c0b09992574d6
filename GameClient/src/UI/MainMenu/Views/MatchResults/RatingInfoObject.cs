/*
 * Drives the league progress panel: it shows the icons, names and border scores of the pre-match
 * league, then animates a progress bar from the old score to the new one. Border tables are copied
 * from ItemsManager's league list in Awake and indexed by league number; the bar gets the increase
 * or decrease borders depending on the direction of change. Whenever the bar crosses a border, the
 * league is recomputed from the rating, icons and labels switch to it, and onLeagueSwitch is
 * raised so a caller can pause and later continue the fill.
 */
namespace GameClient.UI.MainMenu.Views.MatchResults
{
    using System.Collections;
    using UnityEngine;
    using UnityEngine.UI;
    using GameClient.Network;

    public sealed class RatingInfoObject : MonoBehaviour
    {
        private CanvasGroup canvasGroup;
        private Image currentRankIcon;
        private Image nextRankIcon;
        private AnimatedProgressbarLinear ratingProgressbar;
        private Text currentRankLabel;
        private Text nextRankLabel;
        private Text leagueDownBorderLabel;
        private Text leagueUpBorderLabel;
        
        /// <summary>
        /// The league number is appended, so league 3 loads this path followed by 3.
        /// </summary>
        private const string LEAGUE_SPRITES_PATH = "Sprites/UI/HUD/MatchResult/League_0";

        /// <summary>
        /// Also used as the wait before the fill starts, both here and by callers scheduling after
        /// the panel.
        /// </summary>
        public float SpawnAnimationLength => anim[CommonAnimations.ShowCanvasGroupScale.ToString()].length;

        private Animation anim;
        private float[] leaguesIncreaseBorders;
        private float[] leaguesDecreaseBorders;

        public delegate void LeagueSwitchCallback(ulong receivedLeague, bool isLeagueIncreased);

        public LeagueSwitchCallback onLeagueSwitch;

        public void Show(Common.Rating lastFixedRating, Common.Rating currentRating)
        {
            // Cancels a fill still waiting from an earlier Show.
            StopAllCoroutines();
            
            SetLeaguesImages(lastFixedRating.league);
            SetRatingLabels(lastFixedRating.league);
            ratingProgressbar.Set(lastFixedRating.score, leaguesIncreaseBorders);

            anim.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.CompleteOthers);
            
            // An unchanged score uses the decrease borders.
            bool isRatingIncreased = currentRating.score > lastFixedRating.score;
            var borders = isRatingIncreased ? leaguesIncreaseBorders : leaguesDecreaseBorders;

            System.Action<float> onBorderSwitchAction = rating =>
            {
                var newLeague = GetLeagueByRating((int)rating, isRatingIncreased);

                // 0 is also GetLeagueByRating's not-found result, so a crossing into league 0
                // updates nothing and raises nothing.
                if (newLeague != 0)
                {
                    SetLeaguesImages(newLeague);
                    SetRatingLabels(newLeague);
                    onLeagueSwitch?.Invoke(GetLeagueByRating((int)rating, isRatingIncreased), isRatingIncreased);   
                }
            };

            DelayedInvoke(() =>
            {
                ratingProgressbar.ShowFillAnim(lastFixedRating.score,
                                                currentRating.score,
                                                onBorderSwitchAction,
                                                borders);
            }, SpawnAnimationLength);
        }

        public void PauseFillAnimation()
        {
            ratingProgressbar.PauseFillAnimation();
        }

        public void ContinueFillAnimation()
        {
            ratingProgressbar.ContinueFillAnimation();
        }

        public void Hide()
        {
            StopAllCoroutines();
            anim.PlayQueued(CommonAnimations.HideCanvasGroupScale.ToString(),
                QueueMode.CompleteOthers);
        }

        private void GetRatingBorders()
        {
            var leagues = ItemsManager.Instance.LeaguesInfo;

            // Index i holds league i's upper and lower borders; SetRatingLabels indexes them by
            // league number.
            leaguesIncreaseBorders = new float[leagues.Length];
            leaguesDecreaseBorders = new float[leagues.Length];

            for (var i = 0; i < leagues.Length; i++)
            {
                leaguesIncreaseBorders[i] = leagues[i].increaseRating;
                leaguesDecreaseBorders[i] = leagues[i].decreaseRating;
            }
        }

        private void Awake()
        {
            currentRankIcon = transform.FindChildComponent<Image>("CurrentLeagueIconMask/CurrentLeagueIcon");
            nextRankIcon = transform.FindChildComponent<Image>("NextLeagueIconMask/NextLeagueIcon");
            ratingProgressbar = transform.FindChildComponent<AnimatedProgressbarLinear>("AnimatedProgressbar");
            currentRankLabel = transform.FindChildComponent<Text>("CurrentLeagueName");
            nextRankLabel = transform.FindChildComponent<Text>("NextLeagueName");
            leagueDownBorderLabel = transform.FindChildComponent<Text>("LeagueDownBorder");
            leagueUpBorderLabel = transform.FindChildComponent<Text>("LeagueUpBorder");

            anim = GetComponent<Animation>();
            canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;

            GetRatingBorders();
        }

        #region Set Images

        private void SetLeaguesImages(ulong league)
        {
            var userInfoModel = MainMenuApplication.Instance.Model.UserInfoModel;

            SetLeagueImage(league, currentRankIcon);

            // Without a sprite for the next league its icon is made fully transparent.
            if (SetLeagueImage(league + 1, nextRankIcon))
                nextRankIcon.color = Color.white;
            else
                nextRankIcon.color = Color.clear;
        }

        #endregion

        #region Set/Get Labels

        private ulong GetLeagueByRating(int rating, bool isRatingIncreased)
        {
            var leagueInfo = ItemsManager.Instance.LeaguesInfo;

            // A border value belongs to the league being entered. Example with league 1 spanning
            // 1000 to 1500: rising, 1500 is not league 1 but 1000 is; falling, 1000 is not league
            // 1 but 1500 is. The first matching league wins.
            if (isRatingIncreased)
            {
                for (var i = 0; i < leagueInfo.Length; i++)
                {
                    if (rating >= leagueInfo[i].decreaseRating &&
                        rating < leagueInfo[i].increaseRating)
                    {
                        return (ulong)i;
                    }
                }
            }
            else
            {
                for (var i = 0; i < leagueInfo.Length; i++)
                {
                    if (rating > leagueInfo[i].decreaseRating &&
                        rating <= leagueInfo[i].increaseRating)
                    {
                        return (ulong)i;
                    }
                }
            }

            ClientMonitor.logger.Error(Common.Debug.LogTag.MainMenuLocal, "League wasn't found");

            return 0;
        }

        private bool SetLeagueImage(ulong league, Image image)
        {
            if (image.sprite != null)
                image.sprite = null;

            // Returns false and leaves the image empty when no sprite exists for that league
            // number.
            if (Resources.Load<Sprite>(LEAGUE_SPRITES_PATH + league) == null)
            {
                ClientMonitor.logger.Log(Common.Debug.LogTag.MainMenuLocal, string.Concat("There isn't sprite for league ", league--, " in resources!"));
                return false;
            }

            image.sprite = Resources.Load<Sprite>(LEAGUE_SPRITES_PATH + league);
            return true;
        }

        private void SetRatingLabels(ulong leagueToSet)
        {
            var league = new Common.League();
            LobbyNet.instance.Items.league.TryGetCopy(leagueToSet, ref league);

            currentRankLabel.text = LocalizationManager.instance.GetLocalizedValue("Rank_" + leagueToSet);
            // leagueToSet must be below the border table length or the lookup throws.
            leagueDownBorderLabel.text = leaguesDecreaseBorders[leagueToSet].ToString();

            // Only when LeaguesInfo has an entry after this league; for the last league the next
            // name and upper border are blanked.
            if (ItemsManager.Instance.LeaguesInfo.Length > (int) leagueToSet + 1)
            {
                nextRankLabel.text =
                    LocalizationManager.instance.GetLocalizedValue("Rank_" + (leagueToSet + 1));
                leagueUpBorderLabel.text = leaguesIncreaseBorders[leagueToSet].ToString();
            }
            else
            {
                nextRankLabel.text = string.Empty;
                leagueUpBorderLabel.text = string.Empty;
            }
        }

        #endregion
        
        #region Utils

        /// <summary>
        /// Pending calls are cancelled by the StopAllCoroutines calls in Show and Hide.
        /// </summary>
        private void DelayedInvoke(System.Action action, float delay)
        {
            StartCoroutine(DelayedInvokeIEnumerator(action, delay));
        }

        private IEnumerator DelayedInvokeIEnumerator(System.Action action, float delay)
        {
            yield return new WaitForSeconds(delay);

            action?.Invoke();
        }

        #endregion
    }
}
