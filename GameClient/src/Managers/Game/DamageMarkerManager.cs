/*
 * Shows a HUD damage marker for each game-state damage marker aimed at the local avatar, and hides
 * it again when the game-state entry disappears. Each frame, FrameUpdate runs a closure that the
 * constructor builds once. In it, the shared comparer diffs the private handler table against the
 * game-state damageMarker table. New ids take a marker from a fixed round-robin pool and get a
 * handler row, while deleted ids hide their marker and drop their row.
 */
using System.Collections.Generic;
using Common.Game;
using ES;
using GameClient.UI.HUD;

namespace GameClient.Managers.Game
{
    /// <summary>
    /// Manager that deals with adding the damagemarks of all characters.
    /// </summary>
    public class DamageMarkerManager : GameClient.Managers.Game.Manager
    {
        private class DamageMarkerHandlers : TableSet<DamageMarkerHandlers>
        {
            public Table<DamageMarkerHandler> hTable;
        }

        /// <summary>
        /// Holds one handler row per damage marker currently shown, keyed by the game-state marker
        /// id; this table is diffed against game state every frame.
        /// </summary>
        private DamageMarkerHandlers handlers = new DamageMarkerHandlers();

        private System.Action RefreshDamageMarkers;

        private Queue<GameClient.UI.HUD.DamageMarker> pool = new Queue<GameClient.UI.HUD.DamageMarker>();
        private ulong prevLocalAvatar;

        /// <summary>
        /// Number of HUD markers created up front; with 8 in the pool, the ninth marker shown
        /// reuses the object handed out first.
        /// </summary>
        private const int PoolSize = 8;

        public DamageMarkerManager(GameMatch gameMatch, QueryExecutor queryExecutor) : base(gameMatch)
        {
            name = "DamageMarkerManager";
            RefreshDamageMarkers = MakeProcessorRefreshDamageMarkers(queryExecutor);
            for (int i = 0; i < PoolSize; i++)
            {
                pool.Enqueue(GameClient.UI.HUD.DamageMarker.AddDamageMarker());
            }
        }

        public override void FrameUpdate()
        {
            RefreshDamageMarkers();
        }

        private System.Action MakeProcessorRefreshDamageMarkers(QueryExecutor queryExecutor)
        {
            new Query()
            .Join<DamageMarkerHandlers>()
            .Components<DamageMarkerHandler>((ts) => ts.hTable)
            .Prepare(queryExecutor);

            var queryAdd = new Query()
            .Join<CompareTables>().Components<CompareComponent>((ts) => ts.added)
            .Join<GameStateTables>()
            .Components<Common.Game.DamageMarker>((ts) => ts.damageMarker)
            .Prepare(queryExecutor);
            var queryDel = new Query()
            .Join<CompareTables>().Components<CompareComponent>((ts) => ts.deleted)
            .Join<DamageMarkerHandlers>()
            .Components<DamageMarkerHandler>((ts) => ts.hTable)
            .Prepare(queryExecutor);

            return () =>
            {
                // Diffs hTable against the game-state table; below, the added ids are joined with
                // game-state markers and the deleted ids with handler rows.
                gameMatch.gamestate.comparer.Compare(handlers.hTable, gameMatch.gamestate.tables.damageMarker);
                if (!gameMatch.gamestate.comparer.tables.added.Empty())
                {
                    queryAdd.Exec<GameState>(null, gameMatch.gamestate.comparer.tables, gameMatch.gamestate.tables,
                        (GameState gs, ulong addId, ref global::ES.CompareComponent add,
                            ulong damageMarkerId, ref Common.Game.DamageMarker damageMarker) =>
                        {
                            // Only markers for the local avatar get a handler row, so markers for
                            // other avatars stay out of hTable.
                            if (gameMatch.localAvatarID == damageMarker.avatar)
                            {
                                var marker = GetFromPool(damageMarkerId);
                                marker.SetPosition(Geom.ToUnity(damageMarker.damagePosition));
                                handlers.hTable.Add(damageMarkerId, new DamageMarkerHandler
                                {
                                    marker = marker
                                });
                            }
                        });
                };
                if (!gameMatch.gamestate.comparer.tables.deleted.Empty())
                {
                    // Deletions are collected here and applied by Commit once the query has
                    // finished walking hTable.
                    var deleter = handlers.GetDeferredDeleter(handlers.hTable);
                    queryDel.Exec<GameState>(null, gameMatch.gamestate.comparer.tables, handlers,
                        (GameState gs, ulong delId, ref global::ES.CompareComponent del, ulong handlerId, ref DamageMarkerHandler handler) =>
                        {
                            handler.marker.HideMarker(delId);
                            deleter.Delete(delId);
                        });
                    handlers.Commit();
                }
            };
        }

        private GameClient.UI.HUD.DamageMarker GetFromPool(ulong id)
        {
            // Round-robin: the dequeued marker goes straight back to the tail, so the pool keeps
            // all eight. An object can therefore be reused while an older handler still references
            // it, and Id is overwritten with the newest game-state id.
            var item = pool.Dequeue();
            pool.Enqueue(item);
            item.Id = id;
            return item;
        }

        private struct DamageMarkerHandler : IComponent
        {
            public GameClient.UI.HUD.DamageMarker marker;
        }
    }
}
