/*
 * Keeps one minimap marker per avatar in the game state, creating, classifying and destroying
 * markers as avatars appear and disappear. The constructor prepares three queries once, and
 * FrameUpdate runs a closure that compares a private handler table, keyed by avatar ID, against
 * the game state's avatar table. Added avatars get a marker typed as local, friend or enemy by
 * team, while deleted ones have their marker destroyed and their row removed. When the local
 * avatar ID changes, every marker is destroyed and the table emptied.
 */
using System;
using Common.Debug;
using Common.Game;
using ES;
using GameClient.Player;
using GameClient.UI.HUD;

namespace GameClient.Managers.Game
{
    public class MiniMapMarkerManager : Manager
    {
        /// <summary>
        /// Table set mapping avatar ID to marker; it is the left side of the per-frame compare
        /// against the avatar table.
        /// </summary>
        private MiniMapMarkerHandlers handlers = new MiniMapMarkerHandlers();

        private readonly AvatarManager avatarManager;

        private readonly Action updateManager;
        /// <summary>
        /// Local avatar ID from the last reset; it starts at 0, so no reset happens while the local
        /// avatar ID is also 0.
        /// </summary>
        private ulong prevLocalAvatar;

        public MiniMapMarkerManager(GameMatch gameMatch, QueryExecutor queryExecutor) : base(gameMatch)
        {
            name = "MiniMapMarkerManager";
            avatarManager = gameMatch.GetAvatarManager();

            updateManager = MakeProcessorUpdateManager(queryExecutor);
        }

        public override void FrameUpdate()
        {
            updateManager();
        }

        #region create processors

        private Action MakeProcessorUpdateManager(QueryExecutor queryExecutor)
        {
            // Visits every handler row; used only for the full reset.
            var queryAll = new Query().Join<MiniMapMarkerHandlers>().Components(ts => ts.hTable).Prepare(queryExecutor);

            // Joins rows the comparer marks as added with the avatar table, so only IDs present in
            // the game state are visited.
            var queryAdd = new Query()
                .Join<CompareTables>().Components(ts => ts.added)
                .Join<GameStateTables>().Components(ts => ts.avatar)
                .Prepare(queryExecutor);

            // Joins rows marked deleted with the handler table, so only avatars that still hold a
            // marker are visited.
            var queryDel = new Query().Join<CompareTables>().Components(ts => ts.deleted).Join<MiniMapMarkerHandlers>().Components(ts=>ts.hTable).Prepare(queryExecutor);
           
            return () =>
            {
                //full update in case of avatar ID change
                if (prevLocalAvatar != gameMatch.localAvatarID)
                {
                    queryAll.Exec<GameState>(null,
                        handlers,
                        (GameState gs,
                            ulong handlerId,
                            ref MiniMapMarkerHandler handler) => { handler.marker.DestroyMarker(); });

                    // Clearing after the markers are destroyed lets the compare below start from
                    // an empty table, so types are chosen again relative to the new local avatar.
                    handlers.Clear();
                    prevLocalAvatar = gameMatch.localAvatarID;
                }

                // Without a local client and avatar the local team cannot be looked up, so nothing
                // is added or removed this frame.
                if (gameMatch.localClientID == 0 || gameMatch.localAvatarID == 0)
                {
                    return;
                }

                var gamestate = gameMatch.gamestate;
                gamestate.comparer.Compare(handlers.hTable, gamestate.tables.avatar, false);

                if (!gamestate.comparer.tables.added.Empty())
                {
                    // Looked up once per frame and only when something was added: the local
                    // avatar's row gives its client, whose row gives the team.
                    var localTeam = gameMatch.gamestate
                        .tables.client.GetCopy(gameMatch.gamestate.tables.avatar.GetCopy(gameMatch.localAvatarID).client).team;

                    queryAdd.Exec<GameState>(
                        null, gamestate.comparer.tables, gamestate.tables,
                        (GameState gs, ulong addId, ref CompareComponent add, ulong avatarId,
                            ref Avatar avatar) =>
                        {
                            AvatarDescription ad = avatarManager.GetAvatarDescription(addId);

                            MiniMapMarker.MarkerType type;
                            // The local avatar always gets LocalPlayer whatever its team; any
                            // other avatar is a friend when its client's team equals the local
                            // team, otherwise an enemy.
                            if (gameMatch.localAvatarID == addId)
                            {
                                type = MiniMapMarker.MarkerType.LocalPlayer;
                            }
                            else
                            {
                                var playerTeam = gameMatch.gamestate.tables.client.GetCopy(ad.clientID).team;
                                type = localTeam == playerTeam ? MiniMapMarker.MarkerType.RemotePlayerFriend : MiniMapMarker.MarkerType.RemotePlayerEnemy;
                            }

                            var hMarker = MiniMapMarker.AddMiniMapMarker(ad, type);

                            // When no marker is created, no row is stored for this avatar.
                            if (hMarker != null)
                            {
                                handlers.hTable.Add(avatarId,
                                    new MiniMapMarkerHandler {marker = hMarker}
                                );
                            }
                        });
                }

                if (!gamestate.comparer.tables.deleted.Empty())
                {
                    // Deletes are deferred because the query is still visiting the handler table's
                    // rows; Commit applies them after it finishes.
                    var deleter = handlers.GetDeferredDeleter(handlers.hTable);

                    queryDel.Exec<GameState>(
                        null, gamestate.comparer.tables, handlers,
                        (GameState gs, ulong delId, ref CompareComponent del,
                            ulong handlerId, ref MiniMapMarkerHandler handler) =>
                        {
                            handler.marker.DestroyMarker();

                            deleter.Delete(handlerId);
                        });
                    handlers.Commit();
                }
            };
        }

        private class MiniMapMarkerHandlers : TableSet<MiniMapMarkerHandlers>
        {
            public Table<MiniMapMarkerHandler> hTable;
        }

        /// <summary>
        /// Component stored per avatar ID, holding the marker so it can be destroyed when the
        /// avatar leaves or on a reset.
        /// </summary>
        private struct MiniMapMarkerHandler : IComponent
        {
            public MiniMapMarker marker;
        }

        #endregion

    }
}
