/*
 * Fills a two-team scoreboard from the match's game state and shows the time left in the match.
 * Init must run first: it prepares one joined query over scores, connection ratings, clients and
 * accounts, and stores a static updateTeamInfo delegate that subclasses call with a window and a
 * team ID. Each call gathers up to six players of that team, sorts them and writes them into the
 * rows built in Awake. Leftover rows are blanked, then the countdown labels are refreshed.
 * TeamFields and PlayerFields hold the cached Text and Image references for each row.
 */
using System;
using System.Collections.Generic;
using Common;
using Common.Game;
using ES;
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    public abstract class StatsWindow : MonoBehaviour
    {
        /// <summary>
        /// Two team blocks of six rows each. Team IDs 1 and 2 map to teams[0] and teams[1].
        /// </summary>
        private const int TeamsCount = 2;
        private const int PlayersCount = 6;

        protected const float ShowSpeed = 13f;
        protected const float HideSpeed = 7f;

        private Text timeLeftLabel;
        private Text timeLeftStaticLabel;

        /// <summary>
        /// Set after the bookmark sprites have been swapped, so later refreshes do not swap them
        /// back.
        /// </summary>
        private bool teamBookmarksSetted = false;

        protected CanvasGroup canvasGroup;
        private TeamFields[] teams;

        /// <summary>
        /// Shared by every StatsWindow instance and null until Init has been called.
        /// </summary>
        protected static Action<StatsWindow, UInt64> updateTeamInfo;

        public static void Init(QueryExecutor queryExecutor)
        {
            updateTeamInfo = MakeProcessorUpdateTeamInfo(queryExecutor);
        }

        /// <summary>
        /// The query is prepared once here and captured by the returned closure, so each refresh
        /// only executes it.
        /// </summary>
        private static Action<StatsWindow, UInt64> MakeProcessorUpdateTeamInfo(QueryExecutor queryExecutor)
        {
            var query = new Query().Join<MatchStateTables>().Components<ClientScore, ClientScore>(ts => ts.totalScore, ts => ts.liveScore).Join<GameStateTables>().Components<ConnectionRating, Client>(ts => ts.connectionRating, ts => ts.client).Join<UserTables>(ts => ts.client, c => c.user).Components<Account>(ts => ts.account).Prepare(queryExecutor);
            return (self, team) =>
            {
                var gameState = GameMatch.instance.gamestate;
                var gameStateTables = gameState.tables;
                // The team ID must be 1 or 2 or the teams lookup goes out of range.
                var iTeam = (int) team - 1;
                var playerIndex = 0;
                var teamFields = self.teams[iTeam];
                var playersInfo = new List<PlayerInfo>();
                query.Exec(gameState, gameState.matchState, gameStateTables, gameState.profiles,
                    (GameState gs2, ulong scoreID, ref ClientScore totalScore, ref ClientScore liveScore, ulong clientID,
                        ref ConnectionRating connectionRating, ref Client client, ulong userID,
                        ref Account user) =>
                    {
                        // Once six players of the team are collected, further rows are skipped.
                        // This happens before sorting, so which players make the cut depends on
                        // query order, not on score.
                        if (client.team != team || playerIndex >= PlayersCount) return;

                        // Each shown stat is total plus live score. The connection rating is
                        // scaled by a constant and truncated by the int cast.
                        playersInfo.Add(new PlayerInfo(user.login, totalScore.score + liveScore.score,
                            totalScore.kills + liveScore.kills, totalScore.assists + liveScore.assists,
                            totalScore.deaths + liveScore.deaths, (int) (connectionRating.rating * 33.333332f),
                            GameMatch.instance.localClientID == clientID));

                        playerIndex++;

                        // Runs only when the local client is on team 2. It calls SwapSprites
                        // between the two team bookmarks a single time per window instance.
                        if (!self.teamBookmarksSetted && GameMatch.instance.localClientID == clientID && team == 2)
                        {
                            self.teams[0].bookmarkImage.SwapSprites(self.teams[1].bookmarkImage);
                            self.teamBookmarksSetted = true;
                        }
                    });

                // Sorting must come before UpdatePlayersInfo, because rows are filled in list
                // order.
                playersInfo.Sort(ComparePlayerInfoByScore);
                teamFields.UpdatePlayersInfo(playersInfo);

                // Blanks rows from the first unused index up to five, so players who left no
                // longer show stale data.
                for (var i = playerIndex; i < PlayersCount; i++)
                {
                    teamFields.ClearPlayerInfo(i);
                }

                MatchState ms;

                // Without a match state under key 1, the countdown labels keep their previous
                // text.
                if (!gameState.matchState.matchState.TryGetCopy(1ul, out ms))
                    return;

                if (ms.matchMode == MatchMode.Gameplay)
                {
                    // The difference is divided by 30 before formatting. For example, a difference
                    // of 2700 gives 90, and 90 / 60 and 90 % 60 render as 01:30.
                    var seconds = (ms.matchModeSwitchTime - GameMatch.instance.gamestate.Time) / 30;
                    self.timeLeftLabel.text = $"{(seconds / 60):00}:{(seconds % 60):00}";
                    self.timeLeftStaticLabel.text =
                        LocalizationManager.instance.GetLocalizedValue("UntilTheEndOfTheMatch");
                }
                else
                {
                    self.timeLeftLabel.text = "";
                    self.timeLeftStaticLabel.text = "";
                }
            };
        }

		protected virtual void Awake()
		{
			var statsWindow = transform.Find("StatsWindow");
			canvasGroup = statsWindow.GetComponent<CanvasGroup>();

			// The window starts fully transparent. Showing it is left to subclasses, which have
			// ShowSpeed and HideSpeed available.
			canvasGroup.alpha = 0.0f;

			teams = new TeamFields[TeamsCount];

			for (int i = 0; i < TeamsCount; ++i)
			{
				teams[i] = new TeamFields(statsWindow, i + 1);
			}

			timeLeftLabel = statsWindow.Find("TimeLeft").GetComponent<Text>();
			timeLeftStaticLabel = statsWindow.Find("TimeLeftStatic").GetComponent<Text>();
		}

		/// <summary>
		/// Orders players by score descending, then kills descending, then name in reverse
		/// CompareTo order. For example, scores 15 and 10 put the 15 first, and equal score and
		/// kills put "b" before "a".
		/// </summary>
		private static int ComparePlayerInfoByScore(PlayerInfo player1, PlayerInfo player2)
		{
			if (player1.score < player2.score)
				return 1;
			if (player1.score > player2.score)
				return -1;

			if (player1.kills < player2.kills)
				return 1;
			if (player1.kills > player2.kills)
				return -1;

			return player2.name.CompareTo(player1.name);
		}

		private class TeamFields
		{
			public Image bookmarkImage;

			private readonly PlayerFields[] players;

			public TeamFields(Transform transform, int team)
			{
				players = new PlayerFields[PlayersCount];

				bookmarkImage = transform.Find($"Team{team}/Headers/Bookmark").GetComponent<Image>();

				for (int i = 0; i < PlayersCount; i++)
				{
					int playerIndex = i + 1;
					// Expects the hierarchy TeamN/Players/Player1 to Player6 under the window.
					// Find returns null for a missing row, and GetComponent on it then throws.
					var playerFieldTransform = transform.Find($"Team{team}/Players/Player{playerIndex}")
						.GetComponent<RectTransform>();
					players[i] = new PlayerFields(playerFieldTransform);
				}
			}

			public void ClearPlayerInfo(int index)
			{
				SetPlayerInfo(index, "", "", "", "", "", "", false);
			}

			public void UpdatePlayersInfo(List<PlayerInfo> playersInfo)
			{
				for (int i = 0; i < playersInfo.Count; i++)
				{
					SetPlayerInfo(i, playersInfo[i].name,
						playersInfo[i].score.ToString(),
						playersInfo[i].kills.ToString(),
						playersInfo[i].assists.ToString(),
						playersInfo[i].deaths.ToString(),
						playersInfo[i].ping.ToString(),
						playersInfo[i].selected);
				}
			}

			private void SetPlayerInfo(int index, string name, string score, string kills, string assists,
				string deaths,
				string ping, bool selected)
			{
				var p = players[index];
				p.Labels[(int) PlayerFields.LabelNames.name].text = name;
				p.Labels[(int) PlayerFields.LabelNames.score].text = score;

				p.Labels[(int) PlayerFields.LabelNames.kills].text = kills;
				p.Labels[(int) PlayerFields.LabelNames.assists].text = assists;
				p.Labels[(int) PlayerFields.LabelNames.deaths].text = deaths;

				p.isSelected = selected;
			}

			private class PlayerFields
			{
				public enum LabelNames
				{
					name,
					score,
					kills,
					deaths,
					assists
				}

				/// <summary>
				/// Both arrays are sized from the enum. Child i of the row must be the background
				/// for LabelNames value i, with its Text as that background's first child, so
				/// hierarchy order has to match the enum order.
				/// </summary>
				public Text[] Labels = new Text[Enum.GetValues(typeof(LabelNames)).Length];
				private Image[] labelBackgrounds = new Image[Enum.GetValues(typeof(LabelNames)).Length];

				public PlayerFields(Transform playerFildTransform)
				{
					for (int i = 0; i < Labels.Length; i++)
					{
						labelBackgrounds[i] = playerFildTransform.GetChild(i).GetComponent<Image>();
						Labels[i] = labelBackgrounds[i].transform.GetChild(0).GetComponent<Text>();
					}
				}

				private static readonly Color32 selectedBgColor = new Color32(174, 124, 79, 255);
				private static readonly Color32 neutralBgColor = new Color32(83, 92, 100, 255);

				private static readonly Color32 selectedLabelColor = Color.white;
				private static readonly Color32 neutralLabelColor = new Color32(165, 168, 172, 255);

				/// <summary>
				/// Nothing is stored for selection. The getter infers it by comparing the score
				/// cell's background color with the selected color.
				/// </summary>
				public bool isSelected
				{
					get { return labelBackgrounds[(int) LabelNames.score].color == selectedBgColor; }
					set
					{
						Color32 backgroundColor = value ? selectedBgColor : neutralBgColor;
						Color32 labelColor = value ? selectedLabelColor : neutralLabelColor;

						for (int i = 0; i < Labels.Length; i++)
						{
							labelBackgrounds[i].color = backgroundColor;
							Labels[i].color = labelColor;
						}
					}
				}
			}
		}

		private struct PlayerInfo
		{
			public PlayerInfo(string name, int score, int kills, int assists, int deaths, int ping, bool selected)
				: this()
			{
				this.name = name;
				this.score = score;
				this.kills = kills;
				this.assists = assists;
				this.deaths = deaths;
				this.ping = ping;
				this.selected = selected;
			}

			public string name { get; private set; }
			public int score { get; private set; }
			public int kills { get; private set; }
			public int assists { get; private set; }
			public int deaths { get; private set; }
			public int ping { get; private set; }
			public bool selected { get; private set; }
		}
    }
}
