/*
 * Feeds the HUD death log from game state once per frame: an entry for each new death-log row, a
 * connect message for each newly seen client, and a multikill message when a client's live kill
 * count rises to three or more. The update closure built in the constructor runs three passes in a
 * fixed order. Two of these passes diff a private handle table against a game-state table through
 * the shared comparer, whose added and deleted tables each Compare call refills. The handle tables
 * only record which ids were already reported.
 */
using System.Linq;
using Common;
using Common.Game;
using ES;
using GameClient.Player;
using GameClient.UI;
using GameClient.UI.HUD;
using UnityEngine;

namespace GameClient.Managers.Game
{
    /// <summary>
    /// Manager that processing game events that leads to write message endo DeathLog
    /// </summary>
    public partial class DeathLogManager : GameClient.Managers.Game.Manager
    {
        /// <summary>
        /// Records which ids were reported: deathLog and clientLog rows carry no data, and
        /// multiKill stores the last kill count seen per client id.
        /// </summary>
        private class DeathLogHandlers : TableSet<DeathLogHandlers>
        {
            public Table<DeathLogHandle> deathLog;
            public Table<ClientLogHandle> clientLog;
            public Table<MultiKillHandle> multiKill;
        }

        private readonly System.Action updateManager;
        /// <summary>
        /// Highest client id for which a connect message was shown; it starts at zero, so the first
        /// nonzero id passes.
        /// </summary>
        private ulong lastClientHandleId = 0ul;

        private DeathLogHandlers handlers = new DeathLogHandlers();

        public DeathLogManager(GameMatch gameMatch, QueryExecutor queryExecutor) : base(gameMatch)
        {
            name = "DeathLogManager";
            updateManager = MakeProcessorUpdate(queryExecutor);
        }

        public override void FrameUpdate()
        {
            updateManager();
        }

        private System.Action MakeProcessorUpdate(QueryExecutor queryExecutor)
        {
            // Reads only the ids from the comparer's added table; the death-log row itself is not
            // read.
            var queryAddLog = new Query()
                .Join<CompareTables>().Components<CompareComponent>((ts) => ts.added)
                .Prepare(queryExecutor);

            // Joins each added client id to its Client row and then, through Client.user, to the
            // Account that supplies the login.
            var queryAddClient = new Query()
                .Join<CompareTables>().Components<CompareComponent>((ts) => ts.added)
                .Join<GameStateTables>()
                .Components<Client>((ts) => ts.client)
                .Join<UserTables>((ts) => ts.client, ((Client c) => c.user))
                .Components<Account>((ts) => ts.account)
                .Prepare(queryExecutor);

            // Shared by both deletion passes, since it reads only the comparer's deleted ids.
            var queryDel = new Query()
                .Join<CompareTables>().Components<CompareComponent>(ts => ts.deleted)
                .Prepare(queryExecutor);

            // Walks every live score of the match and joins it to its client and account,
            // independent of the comparer.
            var queryMultiKill = new Query()
                .Join<MatchStateTables>()
                .Components<ClientScore>(ts => ts.liveScore)
                .Join<GameStateTables>()
                .Components<Client>((ts) => ts.client)
                .Join<UserTables>((ts) => ts.client, ((Client c) => c.user))
                .Components<Account>((ts) => ts.account)
                .Prepare(queryExecutor);

            return () =>
            {
                CompareTables ct = gameMatch.gamestate.comparer.tables;
                var gs = gameMatch.gamestate.tables;
                var pt = gameMatch.gamestate.profiles;

                // This diff must be consumed before the client diff below, because ct is the
                // comparer's own table set and the next Compare refills it.
                gameMatch.gamestate.comparer.Compare(handlers.deathLog, gs.deathLog);
                if (ct.added.count > 0)
                {
                    queryAddLog.Exec<GameState>(null, ct,
                        (GameState gs1, ulong addId, ref global::ES.CompareComponent add) =>
                        {
                            GameClient.UI.HUD.DeathLog.Add(addId);
                            handlers.deathLog.Add(addId);
                        });
                }

                if (ct.deleted.count > 0)
                {
                    queryDel.Exec<GameState>(null, ct,
                        (GameState gs1, ulong delId, ref global::ES.CompareComponent del) =>
                        {
                            handlers.deathLog.Delete(delId);
                        });
                }

                gameMatch.gamestate.comparer.Compare(handlers.clientLog, gs.client);
                if (ct.added.count > 0)
                {
                    queryAddClient.Exec<GameState>(null, ct, gs, pt,
                        (GameState gs1, ulong addId, ref global::ES.CompareComponent add,
                            ulong clientId, ref Client client, ulong userId, ref Account user) =>
                        {
                            // Only ids above the highest one announced produce a message; for
                            // example, after client 7 was announced, a client with id 6 is skipped
                            // and never enters clientLog.
                            if (addId > lastClientHandleId)
                            {
                                GameClient.UI.HUD.DeathLog.AddPlayerConnect(user.login);
                                lastClientHandleId = addId;
                                handlers.clientLog.Add(addId);
                            }
                        });
                }

                if (ct.deleted.count > 0)
                {
                    queryDel.Exec<GameState>(null, ct,
                        (GameState gs1, ulong delId, ref global::ES.CompareComponent del) =>
                        {
                            handlers.clientLog.Delete(delId);
                        });
                }

                // Runs every frame, not only on changes, comparing each client's live kills with
                // the count stored on the previous frame.
                queryMultiKill.Exec<GameState>(null, gameMatch.gamestate.matchState, gs, pt,
                        (GameState gs1, ulong scoreID, ref ClientScore liveScore,
                            ulong clientID, ref Client client, ulong accountID, ref Account account) =>
                        {
                            MultiKillHandle ds;

                            ds = new MultiKillHandle() { };
                            handlers.multiKill.TryGetCopy(clientID, out ds);

                            // Announces only an increase that reaches at least three: going from 2
                            // to 3 shows a multikill of 3, staying at 3 shows nothing, and jumping
                            // from 1 to 4 shows one message with 4.
                            if (ds.kills < liveScore.kills && liveScore.kills >=3 )
                            {
                                // The last two flags mark the local client and a client whose team
                                // differs from the local team.
                                GameClient.UI.HUD.DeathLog.AddMultikill(account.login, liveScore.kills, clientID == GameMatch.instance.localClientID, !(client.team == GameMatch.instance.localTeamID));
                            }

                            // The current count is stored even when nothing is shown, so the next
                            // frame compares against it.
                            ds.kills = liveScore.kills;
                            handlers.multiKill.AddReplace(clientID, ds);
                        });
            };
        }

        private struct MultiKillHandle : IComponent
        {
            public int kills;
        }

        private struct DeathLogHandle : IComponent
        {
        }

        private struct ClientLogHandle : IComponent
        {
        }
    }
}
