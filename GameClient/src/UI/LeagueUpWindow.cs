/*
 * Pop-up that announces a league change. The constructor caches two localized headings.
 * Show(league, increased) plays the level-up sound and opens the window through the base Show,
 * which instantiates and binds it. It then fills in the league sprite, rank name and heading, and
 * turns on either the promotion or the demotion image and glow pair.
 */
using GameClient.Audio;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI
{
	using GameClient.UI.MainMenu;

	public sealed class LeagueUpWindow : SecondaryWindow
	{
		#region Private objects
		private Image leagueImage;
		private Image congratulationImage;
		private Image letdownImage;
		private Image redGlowImage;
		private Image yellowGlowImage;
		private Text leagueNameText;
		private Text eventNameText;

		/// <summary>
		/// The league number is appended directly, so league 3 loads "League_03" under this folder,
		/// and league 12 loads "League_012".
		/// </summary>
		private const string LEAGUE_SPRITES_PATH = "Sprites/UI/HUD/MatchResult/League_0";
		#endregion

		#region Localized
		string leagueIncreasedLocalized;
		string leagueDecreasedLocalized;
		#endregion

		public LeagueUpWindow()
		{
			// The headings are looked up once, when the window object is created, and reused on
			// every Show.
			GetLocalizedTexts();
		}

		#region Inputs implementations
		protected override void BindGameObjects()
		{
			// The base binds the canvas group, animation and buttons and hides the canvas before
			// these lookups run.
			base.BindGameObjects();
			leagueImage = transform.FindChildComponent<Image>("Bg/LeagueImage");
			congratulationImage = transform.FindChildComponent<Image>("Bg/CongratulationImage");
			letdownImage = transform.FindChildComponent<Image>("Bg/LetdownImage");
			redGlowImage = transform.FindChildComponent<Image>("Bg/GlowRed");
			yellowGlowImage = transform.FindChildComponent<Image>("Bg/GlowYellow");
			eventNameText = transform.FindChildComponent<Text>("Bg/EventNameText");
			leagueNameText = transform.FindChildComponent<Text>("Bg/LeagueNameText");
		}
		#endregion

		private void GetLocalizedTexts()
		{
			leagueIncreasedLocalized = LocalizationManager.instance.GetLocalizedValue("LeagueIncreased");
			leagueDecreasedLocalized = LocalizationManager.instance.GetLocalizedValue("LeagueDecreased");
		}

		#region Animations
		public void Show(ulong league, bool isLeagueIncreased)
		{
			AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.LevelUp));
			// This call must come first: it instantiates the prefab and runs BindGameObjects, and
			// until then the image and text fields used below are unset.
			Show();
			leagueImage.sprite = UnityEngine.Resources.Load<Sprite>(LEAGUE_SPRITES_PATH + league);
			leagueNameText.text = LocalizationManager.instance.GetLocalizedValue("Rank_" + league);
			// Promotion turns on the congratulation image and yellow glow, and demotion turns on
			// the letdown image and red glow, so exactly one pair is visible.
			congratulationImage.enabled = yellowGlowImage.enabled = isLeagueIncreased;
			letdownImage.enabled = redGlowImage.enabled = !isLeagueIncreased;
			eventNameText.text = isLeagueIncreased ? leagueIncreasedLocalized : leagueDecreasedLocalized;
		}
		#endregion

		#region SecondaryWindow methods implementation
		// Downloads required data for window
		protected override Transform DownloadPrefab()
		{
			// Called from the base constructor, so it runs before this class's constructor body
			// loads the headings.
			return UnityEngine.Resources.Load<Transform>("Prefabs/UI/LeagueUpWindow");
		}
		#endregion
	}
}
