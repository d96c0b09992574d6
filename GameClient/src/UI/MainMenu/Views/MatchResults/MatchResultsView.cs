/*
 * Shows the post-match results screen: when the player's rating differs from the one remembered
 * before the match, it fades in, passes the change to the league changes screen and builds an
 * animated leaderboard list around the player's old and new positions. Static fields carry the
 * fixed rating, league and score from one instance to the next; OnDestroy stores the league and
 * score, and Start compares the fixed rating with the model. Leaderboard data arrives
 * asynchronously, so Update polls for it after a request and TryShowInfo waits until names, both
 * positions and the leaderboard are present. Pressing back hides both screens, reports the
 * activity change to the mediator and raises onMatchResultShown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.MatchResults
{
    [RequireComponent(typeof(Animation))]
    public sealed class MatchResultsView : MonoBehaviour, IColleague<MainMenuInfo>
    {
        #region Fields

        public System.Action onMatchResultShown;
        private Animation anim;
        private CanvasGroup canvasGroup;
        private LeagueChangesScreen leagueChangesScreen;

        private SelectableItemHandler backButton;
        private Image backButtonImage;

        private AutoScrollingList positionsList;
        private Animation positionsListAnim;
        private Network.LobbyNet.Leaderboard leaderboards;
		/// <summary>
		/// -1 means that position reply has not arrived yet; TryShowInfo waits for both.
		/// </summary>
		private long playersPosition = -1;
		private long lastPlayersPosition = -1;
        /// <summary>
        /// Static so they outlive this instance; written in OnDestroy and read by the next instance
        /// as the previous league and score.
        /// </summary>
        private static ulong lastLeague;
        private static int lastRating;
        /// <summary>
        /// True only until the first Start, which seeds lastFixedRating from the lobby.
        /// </summary>
        private static bool firstStart = true;
        private IMediator<MainMenuInfo> mediator;
        private MainMenuInfo info;
        private static Common.Rating lastFixedRating;
        private string[] randomNames;
		private bool leaderboardsUpdateInProgress = false;
		#endregion

		public void SetMediator(IMediator<MainMenuInfo> mediator)
        {
            this.mediator = mediator;
        }

        public void Notify(MainMenuInfo info)
        {
        }

        #region Methods

        public void Show(Common.Rating lastFixedRating)
        {
            // One back press hides the league screen and this view together.
            backButton.OnPointerDownCallback += leagueChangesScreen.Hide;
            backButton.OnPointerDownCallback += Hide;
            backButtonImage.raycastTarget = true;

            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;

            // The league screen starts once this view's fade-in animation would end.
            var delay = anim[CommonAnimations.ShowCanvasGroup.ToString()].length;

            DelayedInvoke(() =>
            {
                leagueChangesScreen.Show(lastFixedRating);
            }, delay);

            ShowPlayersListInfo();
            SendActivityChanged();
        }

        private void SendActivityChanged()
        {
            if (mediator == null)                
                return;

            info.activityInfo.stateChanged = true;
            // Active while the back button's image takes raycasts, which Show turns on and Hide
            // turns off.
            info.activityInfo.state = backButtonImage.raycastTarget ? ActivityState.Active : ActivityState.NotActive;

            mediator.Send(info, this);
        }

        private void Awake()
        {
            leagueChangesScreen = transform.FindChildComponent<LeagueChangesScreen>("LeagueChangesScreen");

            InitPositionsListView();
            anim = GetComponent<Animation>();
            backButtonImage = transform.FindChildComponent<Image>("Background");
            backButton = GetComponent<SelectableItemHandler>();

            canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
        }

        private void InitPositionsListView()
        {
            var mainListItem =
                new SimpleScrollingListItem(transform.FindChildComponent<RectTransform>("PositionsList/ListItemPattern"));

            mainListItem.SetNameLabel(Network.LobbyNet.instance.CurrentProfile.PlayerName);

            var scrollingViewMask = transform.FindChildComponent<Mask>("PositionsList");
            positionsListAnim = scrollingViewMask.GetComponent<Animation>();
            positionsList = new AutoScrollingList(MainMenuApplication.Instance, mainListItem, scrollingViewMask);

            positionsList.MainItemNameColor = positionsList.MainItemRatingColor = new Color32(223, 223, 223, 255);
            positionsList.MainItemWorldPositionColor = new Color32(123, 122, 119, 255);
            positionsList.OtherItemsNameColor = new Color32(100, 106, 108, 255);
            positionsList.OtherItemsWorldPositionColor = new Color32(55, 57, 57, 255);
            positionsList.MainItemScaleIncreasing = 1.3f;
            positionsList.ScrollingAnimSpeed = 2f;
            positionsList.ScaleAnimSpeed = 5;
        }

        private void Start()
        {
            // The first Start seeds the fixed rating from the current lobby rating, so results
            // show only if the model rating already differs from it.
            if (firstStart)
            {
                firstStart = false;

                UpdateLastFixedRating();
            }

            var fixedRating = lastFixedRating;

            // A changed rating means there is a result to show; otherwise onMatchResultShown is
            // raised after 0.2 s without showing anything.
            if (fixedRating.score != MainMenuApplication.Instance.Model.UserInfoModel.Rating)
            {
                Show(fixedRating);
            }
            else
            {
                if (onMatchResultShown != null)
                {
                    DelayedInvoke(onMatchResultShown, 0.2f);
                }
            }
        }

        /// <summary>
        /// Public and static so the fixed rating can be reset from outside; Start compares the
        /// model rating against it.
        /// </summary>
        public static void UpdateLastFixedRating()
        {
            lastFixedRating = Network.LobbyNet.instance.Users.rating.GetCopy(
                Network.LobbyNet.instance.CurrentProfile.UserId);
        }

        private void Hide()
        {
            anim.PlayQueued(CommonAnimations.HideCanvasGroup.ToString(), QueueMode.CompleteOthers);
            backButtonImage.raycastTarget = false;
            SendActivityChanged();
            if (onMatchResultShown != null)
            {
                onMatchResultShown();
            }
        }        

        #region Utils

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

        #region LobbyNetWrapper

        public void ShowPlayersListInfo()
        {
            var lobbyNet = LobbyNet.instance;

            UpdateAndFillRatingPosInfo();
        }

        private void UpdateAndFillRatingPosInfo()
        {
            // Only sends the request; Update picks up the reply by polling LobbyNet's leaderboards
            // dictionary for the same league.
            LobbyNet.instance.SendLeaderboardTopRequest(MainMenuApplication.Instance.Model.UserInfoModel.League);

			leaderboardsUpdateInProgress = true;
		}
        
		private void Update()
		{
			if (!leaderboardsUpdateInProgress)
				return;
			// Polled every frame until an entry for the model's league exists, then the flag is
			// cleared so the three requests below go out once.
			if (LobbyNet.instance.leaderboards.TryGetValue(MainMenuApplication.Instance.Model.UserInfoModel.League, out leaderboards))
			{
				leaderboardsUpdateInProgress = false;

				ulong league = MainMenuApplication.Instance.Model.UserInfoModel.League;
				int rating = MainMenuApplication.Instance.Model.UserInfoModel.Rating;

				// Correct leaderboard by local player data
				leaderboards = CorrectLeaderboardByLocalPlayerData(leaderboards);

				LobbyNet.instance.GetRandomNames(names =>
				{
					// A single name yields an empty filler list, which still counts as ready for
					// TryShowInfo.
					if (names.Length == 1)
					{
						randomNames = new string[0];
						TryShowInfo();
						return;
					}
					// Each entry equal to the player's own name is replaced by another randomly
					// picked entry until it differs.
					for (int i = 0; i < names.Length; i++)
					{
						while (names[i] == LobbyNet.instance.CurrentProfile.PlayerName)
						{
							names[i] = names[UnityEngine.Random.Range(0, names.Length)];
						}
					}

					randomNames = names;

					TryShowInfo();
				});
				// Positions for the new rating and for the score saved in OnDestroy; each callback
				// retries TryShowInfo.
				LobbyNet.instance.GetLeaderboardPosition(league, rating, position =>
				{
					playersPosition = position;
					TryShowInfo();
				});
				LobbyNet.instance.GetLeaderboardPosition(league, lastRating, position =>
				{
					lastPlayersPosition = position;
					TryShowInfo();
				});
			}

			
		}

		private void TryShowInfo()
        {
            // Returns until all four inputs exist, so whichever reply arrives last builds the
            // list.
            if (randomNames == null ||
                playersPosition == -1 ||
                lastPlayersPosition == -1 ||
                leaderboards == null)
                return;

            // After a league rise the old position is put at the bottom: the list length if the
            // new position fits in the list, else eight below it. Example: 30 entries and new
            // position 12 give 30; new position 40 gives 48. After a drop the old position is 1.
            if (lastLeague < LobbyNet.instance.CurrentProfile.Rating.league)
            {
                if (playersPosition <= leaderboards.ids.Length)
                    lastPlayersPosition = leaderboards.ids.Length;
                else
                    lastPlayersPosition = playersPosition + 4 + 4;
            }
            else if (lastLeague > LobbyNet.instance.CurrentProfile.Rating.league)
            {
                lastPlayersPosition = 1;
            }
            
            // If the player's name is in the corrected leaderboard, its 1-based index there
            // replaces the server position.
            for (var i = 0; i < leaderboards.names.Length; i++)
            {
                if (leaderboards.names[i] == LobbyNet.instance.CurrentProfile.PlayerName)
                {
                    playersPosition = i + 1;
                    break;
                }
            }

            // Builds ten visible rows, applies old and new ratings and positions, then starts
            // scrolling once the list's scale-in ends.
            positionsList.GenerateItemsList(playersPosition, lastPlayersPosition, leaderboards, 10, randomNames);
            positionsList.SetRating(lastRating, LobbyNet.instance.CurrentProfile.Rating.score);
            positionsList.SetPositionInTheRating(lastPlayersPosition, playersPosition);
            positionsList.ApplyParams();
            positionsListAnim.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.CompleteOthers);
            DelayedInvoke(positionsList.PlayAnimation,
                positionsListAnim[CommonAnimations.ShowCanvasGroupScale.ToString()].length);
        }

        #endregion

        private void OnDestroy()
        {
            // Saved for the next instance, which treats these as the previous league and score.
            lastLeague = LobbyNet.instance.CurrentProfile.Rating.league;
            lastRating = LobbyNet.instance.CurrentProfile.Rating.score;
        }

        #endregion
        
        /// <summary>
        /// Returns a new leaderboard with the local player's current score merged in and rows
        /// sorted by score, highest first; the input arrays are not modified. A length of 30 is
        /// used as the full-list size.
        /// </summary>
        private Network.LobbyNet.Leaderboard CorrectLeaderboardByLocalPlayerData(Network.LobbyNet.Leaderboard leaderboard)
		{
			if (leaderboard == null)
			{
				Debug.LogWarning("leaderbord == null! Can not verify");
				return leaderboard;
			}

			// Parallel lists: index i in ids, names and scores is one row; the extra slot leaves
			// room to append the player.
			var correctedIds = new List<ulong>(leaderboard.ids.Length + 1);
			var correctedNames = new List<string>(leaderboard.ids.Length + 1);
			var correctedScores = new List<int>(leaderboard.ids.Length + 1);
			
			for (int i = 0; i < leaderboard.ids.Length; i++)
			{
				correctedIds.Add(leaderboard.ids[i]);
				correctedNames.Add(leaderboard.names[i]);
				correctedScores.Add(leaderboard.scores[i]);
			}
			
			int playerIndex = -1;
			for (int i = 0; i < correctedIds.Count; i++)
			{
				if (correctedIds[i] == LobbyNet.instance.CurrentProfile.UserId)
				{
					playerIndex = i;
					break;
				}
			}
			// If the player is absent, they get a row when their score reaches the last row's
			// score or the list is not exactly 30 long; they are appended only below 30 rows,
			// otherwise the last row becomes theirs. Example: 30 rows ending at 1200 and a score
			// of 1250 make row 29 the player's, and the sort moves it up.
			if (playerIndex == -1 && leaderboards.ids.Length > 0)
			{
				if (LobbyNet.instance.CurrentProfile.Rating.score >= leaderboard.scores[leaderboard.scores.Length - 1] ||
					leaderboard.ids.Length != 30)
				{
					if (leaderboard.scores.Length < 30)
					{
						correctedIds.Add(LobbyNet.instance.CurrentProfile.UserId);
						correctedNames.Add(LobbyNet.instance.CurrentProfile.PlayerName);
						correctedScores.Add(LobbyNet.instance.CurrentProfile.Rating.score);
					}
					playerIndex = correctedIds.Count - 1;
				}
			}

			if (playerIndex != -1)
			{
				// A full list whose last score beats the player's keeps them out: their row gets a
				// copy of a random row from index 0 to 28, since Random.Range excludes its int
				// maximum. Otherwise the row receives the local id, name and score, replacing an
				// older server score.
				if (leaderboard.ids.Length == 30 && LobbyNet.instance.CurrentProfile.Rating.score < leaderboard.scores[leaderboard.scores.Length - 1])
				{
					int randIndex = 0;
					do
					{
						randIndex = UnityEngine.Random.Range(0, leaderboard.ids.Length - 1);
					} while (randIndex == playerIndex);

					correctedIds[playerIndex] = leaderboard.ids[randIndex];
					correctedNames[playerIndex] = leaderboard.names[randIndex];
					correctedScores[playerIndex] = leaderboard.scores[randIndex];
				}
				else
				{
					correctedIds[playerIndex] = LobbyNet.instance.CurrentProfile.UserId;
					correctedNames[playerIndex] = LobbyNet.instance.CurrentProfile.PlayerName;
					correctedScores[playerIndex] = LobbyNet.instance.CurrentProfile.Rating.score;
				}
			}
			
			// Exchange sort, descending by score; ids and names are swapped in step so rows stay
			// aligned.
			for (int i = 0; i < correctedScores.Count - 1; i++)
			{
				for (int j = i + 1; j < correctedScores.Count; j++)
				{
					if (correctedScores[i] <= correctedScores[j])
					{
						ulong tmpId = correctedIds[i];
						correctedIds[i] = correctedIds[j];
						correctedIds[j] = tmpId;
						
						int tmpScore = correctedScores[i];
						correctedScores[i] = correctedScores[j];
						correctedScores[j] = tmpScore;
						
						string tmpName = correctedNames[i];
						correctedNames[i] = correctedNames[j];
						correctedNames[j] = tmpName;
					}
				}
			}

			Network.LobbyNet.Leaderboard correctedLeaderboard = new Network.LobbyNet.Leaderboard();
			correctedLeaderboard.ids = correctedIds.ToArray();
			correctedLeaderboard.names = correctedNames.ToArray();
			correctedLeaderboard.scores = correctedScores.ToArray();
			// localRank takes the profile's league value and localScore its current score.
			correctedLeaderboard.localRank = (long)LobbyNet.instance.CurrentProfile.Rating.league;
			correctedLeaderboard.localScore = LobbyNet.instance.CurrentProfile.Rating.score;
			return correctedLeaderboard;
		}
    }
}
