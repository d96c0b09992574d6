/*
 * Holds the match-level component tables as fields of one TableSet; each field is a table typed by
 * the component it stores.
 */
using ES;
using ES.Constraints;
using static Common.Game.Protocol;
using BEPUutilities;

namespace Common.Game
{
	/// <summary>
	/// Match-wide state; client metadata and score-update requests are not packed into snapshots.
	/// </summary>
	public class MatchStateTables : TableSet<MatchStateTables>
	{
		public Table<ScoringSettings> scoringSettings;
		public Table<TeamScore> teamScore;
		/// <summary>
		/// This table, bestScore and liveScore all store ClientScore, so code must pick them by
		/// field, not by component type.
		/// </summary>
		public Table<ClientScore> totalScore;
		public Table<ClientScore> bestScore;
		public Table<ClientScore> liveScore;
		[DontPackAttribute]
		public Table<ClientMetaData> clientMetaData;
		[DontPackAttribute]
		public Table<UpdateTotalAndBestScore> updateTotalAndBestScore;

		public Table<MatchState> matchState;
		public Table<MatchSettings> matchSettings;
		public Table<Team> team;
	}
}
