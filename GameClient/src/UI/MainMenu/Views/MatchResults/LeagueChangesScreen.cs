/*
 * Plays the rating-change part of the match results: a header saying whether rating rose or fell,
 * an animated count of the points gained or lost, then the league progress panel and an info text.
 * Each step is started by a coroutine timed from the lengths of the animations before it, all
 * scheduled in one Show call. Show takes the rating fixed before the match and reads the player's
 * current rating from the lobby. During the progress fill, each league crossing pauses the fill
 * and opens a league-up window whose OK button resumes it, a link wired once in Awake.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.MatchResults
{
	public sealed class LeagueChangesScreen : MonoBehaviour
	{
		private RatingInfoObject ratingInfoObject;
		private LeagueUpWindow leagueUpWindow;
		private AnimatedDigitsText ratingDiffText;
		private Text headerText;
		private Text infoText;
		private Text leagueDownBorderText;
		private Text leagueUpBorder;
		private CanvasGroup infoTextCanvasGroup;
		private CanvasGroup diffTextCanvasGroup;
		private Animation headerTextAnim;
		private Animation infoTextAnim;
		private Animation ratingDiffTextAnim;
		private Common.Rating lastFixedRating;

		private Color32 winRatingDiffTextColor = new Color32(183, 223, 255, 255);
		private Color32 loseRatingDiffTextColor = new Color32(255, 183, 183, 255);

		private string ratingIncreasedMessageLocalized;
		private string ratingDecreasedMessageLocalized;

		public void Show(Common.Rating lastFixedRating)
		{
			// When the fixed pre-match score is above the profile's current score, the diff digits
			// use the loss colour.
			if (lastFixedRating.score > Network.LobbyNet.instance.CurrentProfile.Rating.score)
				ratingDiffText.Color = loseRatingDiffTextColor;
			else
				ratingDiffText.Color = winRatingDiffTextColor;

			this.lastFixedRating = lastFixedRating;

			var currentRating = Network.LobbyNet.instance.Users.rating.GetCopy(
				Network.LobbyNet.instance.CurrentProfile.UserId);
			
			// Equal scores count as an increase, so an unchanged score gets the increased header
			// and the plus sign.
			var isRatingIncreased = currentRating.score >= lastFixedRating.score;
			headerText.text = isRatingIncreased ? ratingIncreasedMessageLocalized : ratingDecreasedMessageLocalized;
			headerTextAnim.PlayQueued(CommonAnimations.ShowGraphic.ToString(), QueueMode.CompleteOthers);
			
			ratingDiffText.Set(isRatingIncreased ? "+" : "-", string.Empty);
			// The digit count and its scale-in both start when the header animation ends; the
			// panel follows after the scale-in and the info text after the panel's spawn
			// animation. Example with a 0.5 s header, 0.3 s scale-in and 0.4 s spawn: digits at
			// 0.5 s, panel at 0.8 s, info text at 1.2 s.
			var delay = headerTextAnim[CommonAnimations.ShowGraphic.ToString()].length;

			DelayedInvoke(() =>
			{
				// Counts from 0 to the absolute difference, so a drop from 1200 to 1150 counts 0
				// to 50; the direction comes only from the sign set above.
				ratingDiffText.PlayLerpTextAnimation(0, System.Math.Abs(currentRating.score - lastFixedRating.score));	
			}, delay);

			DelayedInvoke(() =>
			{
				ratingDiffTextAnim.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.CompleteOthers);	
			}, delay);

			delay += ratingDiffTextAnim[CommonAnimations.ShowCanvasGroupScale.ToString()].length;
			
			DelayedInvoke(() =>
			{
				ratingInfoObject.Show(lastFixedRating, currentRating);	
			}, delay);

			delay += ratingInfoObject.SpawnAnimationLength;

			DelayedInvoke(() =>
			{
				infoTextAnim.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.CompleteOthers);
			}, delay);
		}

		public void Hide()
		{
			headerTextAnim.PlayQueued(CommonAnimations.HideGraphic.ToString(), QueueMode.CompleteOthers);
			ratingDiffText.Hide(true);
			ratingDiffTextAnim.PlayQueued(CommonAnimations.HideCanvasGroupScale.ToString(), QueueMode.CompleteOthers);
			infoTextAnim.PlayQueued(CommonAnimations.HideCanvasGroupScale.ToString(), QueueMode.CompleteOthers);
		}

		private void Awake()
		{
			GetLocalizedStrings();

			ratingInfoObject = transform.FindChildComponent<RatingInfoObject>("RatingInfoObject");
			ratingDiffText = transform.FindChildComponent<AnimatedDigitsText>("RatingDiffText");
			ratingDiffText.useSound = true;
			ratingDiffText.soundType = MainMenuSoundNames.SoundType.ExpMenu2;
			ratingDiffTextAnim = ratingDiffText.GetComponent<Animation>();

			leagueUpWindow = new LeagueUpWindow();
			leagueUpWindow.SetParent(MainMenuApplication.Instance.transform);

			headerText = transform.FindChildComponent<Text>("HeaderText");
			infoText = transform.FindChildComponent<Text>("InfoText");

			headerTextAnim = headerText.GetComponent<Animation>();
			infoTextAnim = infoText.GetComponent<Animation>();

			infoTextCanvasGroup = infoTextAnim.GetComponent<CanvasGroup>();
			diffTextCanvasGroup = ratingDiffText.GetComponent<CanvasGroup>();

			// Both groups start invisible; the show animations queued in Show bring them in.
			infoTextCanvasGroup.alpha = diffTextCanvasGroup.alpha = 0;

			leagueUpWindow.onOkButtonClick = () =>
			{
				ratingInfoObject.ContinueFillAnimation();
			};

			// The fill stays paused until the league-up window's OK handler set above resumes it.
			ratingInfoObject.onLeagueSwitch = (receivedLeague, isLeagueIncreased) =>
			{
				ratingInfoObject.PauseFillAnimation();
				leagueUpWindow.Show(receivedLeague, isLeagueIncreased);
			};
		}

		private void GetLocalizedStrings()
		{
			ratingIncreasedMessageLocalized = LocalizationManager.instance.GetLocalizedValue("RatingIncreasedMessage");
			ratingDecreasedMessageLocalized = LocalizationManager.instance.GetLocalizedValue("RatingDecreasedMessage");
		}

		#region Utils

		/// <summary>
		/// Runs the action after delay seconds of scaled time on a coroutine of this component; a
		/// pending call is lost if the GameObject is deactivated or destroyed first.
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
