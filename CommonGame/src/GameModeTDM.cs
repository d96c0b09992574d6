/*
 * Runs a team deathmatch for teams 1 and 2 on row 1 of the match state tables. The mode moves from
 * Warmup to Frozen to Gameplay to Closing. UpdateMatch moves the mode forward, isMatchOver reports
 * when the Gameplay or Closing switch time has passed, and FinishGameplay sets Finished and grants
 * results. InitMatchState must run before the others, since each reads row 1 with GetCopy.
 */
using System;
using System.Linq;
using ES;
using Common.Debug;

namespace Common.Game
{
	public class GameModeTDM
	{
		public GameState gamestate;
		/// <summary>
		/// Built once in the constructor. The returned delegate reads the match state of whatever
		/// GameState it is given, not the one stored here.
		/// </summary>
		public Func<GameState, Boolean> isMatchOver;

		/// <summary>
		/// May be null through the constructor's default, but UpdateMatch calls it without a check
		/// when the freeze ends, so a caller that drives UpdateMatch must supply it.
		/// </summary>
		Action restartGame;
		Action<GameState> updateTotalScore;

		public GameModeTDM(GameState gs, QueryExecutor queryExecutor, Action restartGame = null)
		{
			this.gamestate = gs;
			this.isMatchOver = MakeIsMatchOver(queryExecutor);
			this.restartGame = restartGame;
			this.updateTotalScore = GameState.MakeProcessorUpdateTotalScore(queryExecutor);
		}

		public void InitMatchState(MatchStateTables matchState)
		{
			// The durations are turned into ticks with ToTicks where a mode's switch time is set.
			// The match starts once 4 avatars exist and is won at 5000 team points.
			matchState.matchSettings.Add(1, new MatchSettings() { mimimumAvatarsToStart = 4, matchDuration = 4 * 60, freezeDuration = 5, closingDuration = 0.25f });
			matchState.scoringSettings.Add(1, new ScoringSettings() { teamScoreToWin = 5000, personalRewardForAvatar = 100, teamRewardForAvatar = 100, personalRewardForZombie = 10, teamRewardForZombie = 10});

			matchState.team.Add(1);
			matchState.team.Add(2);
			matchState.matchState.Add(1);
			matchState.teamScore.Add(1);
			matchState.teamScore.Add(2);

			// The table set's version is stamped with the game time at which it was built.
			matchState.Version = gamestate.Time;
		}

		public void AddClient(MatchStateTables matchState, UInt64 clientID)
		{
			// AddReplace resets the timers if the same client is added again. Respawn is allowed 3
			// ToTicks units from now, and it happens automatically 15 units after that.
			gamestate.tables.allowRespawn.AddReplace(clientID, new AllowRespawn() { afterTime = gamestate.Time + 3.ToTicks(), autoRespawnTime = gamestate.Time + 3.ToTicks() + 15.ToTicks() });
		}

		public void RemoveClient(MatchStateTables matchState, UInt64 clientID)
		{
		}

		// Server controls match state
		public bool UpdateMatch(MatchStateTables matchState)
		{
			// ms is edited locally, and each mode change takes effect only through the AddReplace
			// that writes it back to row 1.
			MatchState ms = matchState.matchState.GetCopy(1);

			if (ms.matchMode == MatchMode.Warmup)
			{

				MatchSettings settings = matchState.matchSettings.GetCopy(1);
				// For example, with the default minimum of 4, the fourth avatar starts the freeze.
				if (gamestate.tables.avatar.count >= settings.mimimumAvatarsToStart)
				{
					ms.matchMode = MatchMode.Frozen;
					ms.matchModeSwitchTime = gamestate.Time + ToTicksExtension.ToTicks(settings.freezeDuration);
					
					matchState.matchState.AddReplace(1, ref ms);
					gamestate.Log.Log(LogTag.SERVER_STATE, "Freeze time started");

					// Entering the freeze stops reloads, zeroes all velocities and resets
					// character states, so nobody moves during the countdown.
					SetGameStateInFrozenState();
					gamestate.Log.Log(LogTag.SERVER_STATE, "GameState frozen");
					return false;
				}
			}
			else if (ms.matchMode == MatchMode.Frozen)
			{
				if (gamestate.Time >= ms.matchModeSwitchTime)
				{
					// This is the only branch that returns true, so callers can tell that gameplay
					// has just begun.
					restartGame();

					MatchSettings settings = matchState.matchSettings.GetCopy(1);
					ms.matchMode = MatchMode.Gameplay;
					ms.matchModeSwitchTime = gamestate.Time + ToTicksExtension.ToTicks(settings.matchDuration);
					matchState.matchState.AddReplace(1, ref ms);

					gamestate.Log.Log(LogTag.SERVER_STATE, "GAMEPLAY");
					return true;
				}
			}
			else if (ms.matchMode == MatchMode.Gameplay)
			{
				// A team that reaches teamScoreToWin closes the match; isMatchOver ends it
				// closingDuration later.
				int toWin = matchState.scoringSettings.GetCopy(1).teamScoreToWin;
				// The first team at or above the target starts Closing. isMatchOver then ends the
				// match once closingDuration has passed.
				for (int i = 0; i < matchState.teamScore.count; i++)
				{
					if (matchState.teamScore.data[i].score >= toWin)
					{
						ms.matchMode = MatchMode.Closing;
						ms.matchModeSwitchTime = gamestate.Time + ToTicksExtension.ToTicks(matchState.matchSettings.GetCopy(1).closingDuration);
						matchState.matchState.AddReplace(1, ref ms);
						gamestate.Log.Log(LogTag.SERVER_STATE, "CLOSING");
						break;
					}
				}
			}
			return false;
		}

		private Func<GameState, Boolean> MakeIsMatchOver(QueryExecutor queryExecutor)
		{
			// The prepared query's result is not kept, and the delegate below reads row 1
			// directly.
			new Query().Join<MatchStateTables>().Components<TeamScore>(ts => ts.teamScore).Prepare(queryExecutor);

			return state =>
			{
				MatchState ms = state.matchState.matchState.GetCopy(1);
				// The match is over when the switch time passes in Gameplay, meaning the match
				// timer ran out, or in Closing, meaning the closing delay after a win ended.
				if (ms.matchMode == MatchMode.Gameplay)
				{
					if (state.Time >= ms.matchModeSwitchTime)
						return true;
				}
				else if (ms.matchMode == MatchMode.Closing && state.Time >= ms.matchModeSwitchTime)
					return true;
				return false;
			};
		}

		public void FinishGameplay(MatchStateTables matchState)
		{
			MatchState ms = matchState.matchState.GetCopy(1);
			ms.matchMode = MatchMode.Finished;
			matchState.matchState.AddReplace(1, ref ms);
			// The version is bumped, unlike the other mode changes, which leave it alone.
			matchState.Version++;
			gamestate.Log.Log(LogTag.SERVER_STATE, "FINISH");

			// The scores of the last lives are banked into the totals, as a respawn banks them.
			for (int i = 0; i < gamestate.tables.client.count; i++)
				matchState.updateTotalAndBestScore.AddReplace(gamestate.tables.client.ids[i]);
			updateTotalScore(gamestate);

			// Each client's team has won (a draw counts as a win for both, as the results
			// screen shows it) or lost: a MatchWin or MatchLose achievement, granted at once.
			for (int i = 0; i < gamestate.tables.client.count; i++)
			{
				// Team 1 is compared with team 2 and every other team with team 1. A score the
				// table lacks stays at the default. For example, 5000 against 4200 marks team 1 as
				// winner and team 2 as loser, while 3000 against 3000 marks both as winners.
				ulong team = gamestate.tables.client.data[i].team;
				TeamScore own = default(TeamScore), other = default(TeamScore);
				matchState.teamScore.TryGetCopy(team, ref own);
				matchState.teamScore.TryGetCopy(team == 1 ? 2ul : 1ul, ref other);
				// Each client gets a new achievement entity that holds its awarded-client row and
				// its win or lose marker.
				ulong id = gamestate.pendingAchievements.achievmentEntity.Next();
				gamestate.grantedAchievements.awardedClient.Add(id, new AwardedClient { client = gamestate.tables.client.ids[i], endTime = gamestate.Time });
				if (own.score >= other.score)
					gamestate.grantedAchievements.matchWin.Add(id);
				else
					gamestate.grantedAchievements.matchLose.Add(id);
			}
		}

		/// <summary>
		/// Only Warmup, Gameplay and Closing count as not frozen, so Frozen, Finished and any other
		/// mode return true.
		/// </summary>
		public bool IsFrozen(MatchStateTables matchState)
		{
			MatchState ms = matchState.matchState.GetCopy(1);
			return ms.matchMode != MatchMode.Warmup && ms.matchMode != MatchMode.Gameplay && ms.matchMode != MatchMode.Closing;
		}

		/// <summary>
		/// Sets reloads to inactive, zeroes the linear and controller velocities, puts controllers
		/// on the ground, and replaces each character state with a new default.
		/// </summary>
		private void SetGameStateInFrozenState()
		{
			for (int i = 0; i < gamestate.tables.reloading.count; ++i)
				gamestate.tables.reloading.data[i].state = Reloading.State.Inactive;

			for (int i = 0; i < gamestate.tables.bodyVelocity.count; ++i)
			{
				gamestate.tables.bodyVelocity.data[i].linearVelocity.X = 0;
				gamestate.tables.bodyVelocity.data[i].linearVelocity.Y = 0;
				gamestate.tables.bodyVelocity.data[i].linearVelocity.Z = 0;
			}

			for (int i = 0; i < gamestate.tables.characterController.count; ++i)
			{
				gamestate.tables.characterController.data[i].velocity.X = 0;
				gamestate.tables.characterController.data[i].velocity.Y = 0;
				gamestate.tables.characterController.data[i].velocity.Z = 0;
				gamestate.tables.characterController.data[i].isOnGround = true;
			}

			for (int i = 0; i < gamestate.tables.characterState.count; ++i)
				gamestate.tables.characterState.data[i] = new CharacterState();
		}
	}
}
