/*
 * Collects the achievement tables into one TableSet: a table of awarded clients, per-kill awards
 * such as back stabs, head shots and far kills, streak and multi-kill awards, team and zombie
 * awards, match win and loss, and an ID range for achievement entities.
 */
using ES;
using System;
using BEPUutilities;

namespace Common.Game {
	public class AchievementTables : TableSet<AchievementTables>{
		public Table<AwardedClient> awardedClient;
		
		public Table<Kill> kill;
		public Table<BackStab> backStab;
		public Table<HeadShot> headShot;
		public Table<JumpKill> jumpkill;
		public Table<FarKill> farKill;
		public Table<FirstKill> firstKill;
		public Table<AssistKill> assistKill;
		public Table<RescueKill> rescueKill;

		public Table<KingSlayer> kingSlayer;
		public Table<ComeBack> comeBack;
		public Table<SelfKill> suicide;
		public Table<Revenge> revenge;
		public Table<DoubleKill> doubleKill;
		public Table<TripleKill> tripleKill;
		public Table<QuadrupleKill> quadrupleKill;
		public Table<MultiKill> multiKill;
		public Table<DoubleHeadShot> doubleHeadShot;

		public Table<TeamKill> teamKill;
		public Table<ZombieKill> zombieKill;
		public Table<Rescuer> rescuer;
		public Table<TeamKillForLife> teamKillForLife;
		
		public Table<MatchWin> matchWin;
		public Table<MatchLose> matchLose;

		/// <summary>
		/// The range starts at 1, so ID zero falls outside it.
		/// </summary>
		[Range(1L, ulong.MaxValue)]
		public EIDRange achievmentEntity;
	}
}
