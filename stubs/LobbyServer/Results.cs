// Stand-in for the game's lobby server, written for this repository: what the game server stand-in
// (stubs/GameServer, in this process) tells the lobby at a match's end and at a kick, and the
// messages the lobby pushes for them (MatchFinishTable, MatchAward, Kick) to the players' own
// connections. The awards are the catalog's: the match computes each player's score (the
// ScoringSettings' rewards), kills and achievements; the bundles are those ItemTables names for
// them (BundleAward, KillReward, AchievementAward), given by the lobby's own Give.
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Lobby.Protocol;
using ES;
using GameServer;

namespace LobbyServer
{
    partial class Lobby
    {
        // MatchResultScreen's VIP_REWARD_MULTIPLIER: a subscriber's award, whose status has a
        // SubscriptionStatusAwardMultiplier row, is given this many times (the screen shows it so)
        const int SubscriptionAwardMultiplier = 2;
        // MatchSearchingScreen's leave: leaving a running match costs this much rating, not below 0
        const int LeaveRating = 25;

        // the connection each user last signed in on: the lobby's pushes go there
        readonly Dictionary<ulong, IReplier> online = new Dictionary<ulong, IReplier>();

        /// <summary>
        /// A finished match: its table (a MatchFinishUserInfo row per player, the teams' scores)
        /// kept for MatchFinishInfoRequest and pushed to each player, then each player's awards
        /// given and pushed as MatchAward, and its possessions' health after the match written.
        /// </summary>
        public string MatchFinished(MatchEnd end)
        {
            lock (sync)
            {
                var table = new L2C.MatchFinishTable { matchId = end.matchId, success = true, score1 = end.score1, score2 = end.score2, matchFinishUserInfo = new Table<MatchFinishUserInfo>() };
                foreach (var player in end.players)
                    table.matchFinishUserInfo.AddReplace(player.userId, new MatchFinishUserInfo { team = player.team });
                finishedMatches[end.matchId] = table;
                var lines = new List<string>();
                foreach (var player in end.players.Where(p => users.account.Exists(p.userId)))
                {
                    Push(player.userId, table);
                    var awards = Awards(player);
                    int times = Multiplier(player.userId);
                    var given = awards.SelectMany(a => Give(player.userId, a.bundle, (int)a.amount * times)).ToArray();
                    WriteHealth(player.health);
                    Push(player.userId, new L2C.MatchAward { matchId = end.matchId, receivedAwards = awards });
                    lines.Add($"user {player.userId}: {string.Join(", ", awards.Select(a => items.bundle.GetCopy(a.bundle).name + " x" + a.amount))}"
                        + (times > 1 ? $" (x{times} for the subscription)" : "") + $" -> {Describe(given)}; rating {Rating(player.userId).score}");
                }
                Save();
                return $"match {end.matchId} finished {end.score1}:{end.score2}: MatchFinishTable and MatchAward pushed; " + string.Join("; ", lines);
            }
        }

        /// <summary>
        /// A player kicked for being idle: its possessions' health after the match written,
        /// L2C.Kick AfkTime pushed, and its connection ended a second later (LobbyNet marks the error
        /// at the kick and shows its error window once the connection is gone; it handles no message
        /// that comes with the end of the connection, so the kick goes first).
        /// </summary>
        public string Kicked(ulong userId, ulong matchId, Table<PossessionHealth> health)
        {
            lock (sync)
            {
                WriteHealth(health);
                Save();
                bool sent = Push(userId, new L2C.Kick { reason = L2C.Kick.Reason.AfkTime });
                if (sent)
                {
                    var reply = online[userId];
                    online.Remove(userId);
                    System.Threading.Tasks.Task.Delay(1000).ContinueWith(_ => reply.Close());
                }
                return $"user {userId} kicked from match {matchId} for being idle: Kick AfkTime {(sent ? "pushed, connection closed in 1 s" : "not pushed (not connected)")}";
            }
        }

        // what the match earned the player: each BundleAward bundle once for each point of its score,
        // each KillReward bundle once for each avatar it killed, and for each achievement it was
        // granted (named as its AchievementTables table) the AchievementAward bundle of the
        // catalog's achievement of that name
        L2C.MatchAwardInfo[] Awards(PlayerEnd player)
        {
            var awards = new List<L2C.MatchAwardInfo>();
            void Add(ulong bundle, int times)
            {
                if (times > 0 && items.bundle.Exists(bundle))
                    awards.Add(new L2C.MatchAwardInfo { bundle = bundle, amount = times });
            }
            for (int i = 0; i < items.bundleAward.count; i++)
                Add(items.bundleAward.ids[i], player.score.score);
            for (int i = 0; i < items.killReward.count; i++)
                Add(items.killReward.ids[i], player.score.kills);
            for (int i = 0; i < items.achievement.count; i++)
            {
                var award = new AchievementAward();
                if (player.achievements.TryGetValue(items.achievement.data[i].name, out int times) && items.achievementAward.TryGetCopy(items.achievement.ids[i], ref award))
                    Add(award.award, times);
            }
            return awards.ToArray();
        }

        int Multiplier(ulong userId)
        {
            var status = new CurrentSubscriptionStatus();
            return users.currentSubscriptionStatus.TryGetCopy(userId, ref status) && status.expireTime > DateTime.UtcNow
                && items.subscriptionStatusAwardMultiplier.Exists(status.status) ? SubscriptionAwardMultiplier : 1;
        }

        /// <summary>
        /// ToMainMenu from a player in a running match: the game server takes it out, its
        /// possessions get their health after the match, and it loses LeaveRating rating as the
        /// client's leave shows. Returns what it did for the log, "" when it played in no match.
        /// </summary>
        string Leave(ulong userId)
        {
            var health = userId == 0 ? null : GameServer?.Leave(userId);
            if (health == null)
                return "";
            WriteHealth(health);
            var rating = Rating(userId);
            SetRating(userId, Math.Max(0, rating.score - LeaveRating));
            Save();
            return $"; left match, rating {rating.score} -> {Rating(userId).score}";
        }

        void WriteHealth(Table<PossessionHealth> health)
        {
            for (int i = 0; i < health.count; i++)
                if (users.possession.Exists(health.ids[i]))
                    users.possessionHealth.AddReplace(health.ids[i], health.data[i]);
        }

        Rating Rating(ulong userId)
        {
            var rating = new Rating { league = 1 };
            users.rating.TryGetCopy(userId, ref rating);
            return rating;
        }

        // the rating's score, and the league whose band (decreaseRating to increaseRating) holds it
        void SetRating(ulong userId, int score)
        {
            var rating = Rating(userId);
            rating.score = score;
            for (int i = 0; i < items.league.count; i++)
                if (score >= items.league.data[i].decreaseRating && (score < items.league.data[i].increaseRating || i == items.league.count - 1))
                    rating.league = items.league.ids[i];
            users.rating.AddReplace(userId, rating);
        }

        // a message the lobby sends of itself, on the user's connection; false when it has none
        bool Push<T>(ulong userId, T message) where T : Message
        {
            if (!online.TryGetValue(userId, out var reply))
                return false;
            try
            {
                reply.Send(message);
                return true;
            }
            catch (Exception e) when (e is System.Net.Sockets.SocketException || e is ObjectDisposedException)
            {
                online.Remove(userId);
                return false;
            }
        }
    }
}
