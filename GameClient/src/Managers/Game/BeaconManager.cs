/*
 * Creates a scene object for each beacon as it first appears in the game state, and removes it
 * when the beacon leaves. Each frame the delegate built in the constructor compares the private
 * handle table against the game-state beacon table. The added entries are joined through the
 * beacon's owner to that avatar's team and character sheet, which decides whether the local viewer
 * sees it. The deleted entries are joined to the handle table so their objects can be destroyed.
 * The handle table is the only state the two steps share.
 */
using Common;
using Common.Game;
using Beacon = Common.Game.Beacon;
using ES;
using UnityEngine;

namespace GameClient.Managers.Game {
    public class BeaconManager : Manager {
        /// <summary>
        /// Built once in the constructor around the two prepared queries and run on every
        /// FrameUpdate.
        /// </summary>
        private System.Action updateBeacons;
        private GameObject beaconPrefab;

        private struct BeaconHandle : IComponent {
            public GameObject gameObject;
        }

        /// <summary>
        /// Mirrors the game-state beacon ids on the client; each entry owns the instantiated object
        /// for that beacon, or null when the viewer may not see it.
        /// </summary>
        private class Handles : TableSet<Handles> {
            public Table<BeaconHandle> beacon;
        }
        private readonly Handles handles = new Handles();

        public BeaconManager(GameMatch gameMatch, QueryExecutor queryExecutor)
        : base(gameMatch) {
            name = "BeaconManager";
            updateBeacons = MakeProcessorUpdateBeacons(queryExecutor);
            beaconPrefab = UnityEngine.Resources.Load("Prefabs/Beacon/Beacon") as GameObject;
        }

        public override void FrameUpdate() {
            updateBeacons();
        }

        private System.Action MakeProcessorUpdateBeacons(QueryExecutor queryExecutor) {

            var query = new Query()
                .Join<CompareTables>()
                    .Components((CompareTables ts) => ts.added)
                .Join<GameStateTables>()
                    .Components((GameStateTables ts) => ts.transformation, (GameStateTables ts) => ts.beacon)
                .Join<GameStateTables>( (GameStateTables ts) => ts.beacon,
                                        (Beacon c) => c.owner)
                .Components((GameStateTables ts) => ts.characterSheetParams, (GameStateTables ts) => ts.avatar)
                .Prepare(queryExecutor);

            var queryClear = new Query()
				.Join<CompareTables>()
					.Components((CompareTables ts) => ts.deleted)
				.Join<Handles>()
					.Components((Handles ts) => ts.beacon)
				.Prepare(queryExecutor);

            return delegate {
                // While localClientID is zero the whole frame is skipped, so no handles are added
                // or removed.
                if (GameMatch.instance.localClientID == 0)
                    return;

                var gs = GameMatch.instance.gamestate;

                // Fills gs.comparer.tables with the added and deleted ids that the two queries
                // below iterate; it must run before either query.
                gs.comparer.Compare(handles.beacon, gs.tables.beacon, false);

                var team = gs.tables.client.GetCopy(GameMatch.instance.localClientID).team;
                // The viewer's own sheet decides which traps it sees; with no local avatar (dead
                // or not spawned) it stays zero.
                gs.tables.characterSheetParams.TryGetCopy(GameMatch.instance.localAvatarID, out var viewerSheet);

                query.Exec<object>(null, gs.comparer.tables, gs.tables, gs.tables,
                    (object gs2, ulong addedID, ref CompareComponent compareComponent,
                     ulong beaconID, ref Transformation transform, ref Beacon beacon,
                     ulong avatarID, ref CharacterSheetParams charSheetParams, ref Common.Game.Avatar avatar) => {
                        GameObject beaconGO = null;
                        // Visibility is decided only once, when the beacon is added. Example: the
                        // viewer is on team 2 with seeAllyTraps 0 and seeEnemyTraps 1; a beacon
                        // owned by a team 2 avatar gets no object, and a team 3 beacon does. The
                        // viewer's own beacons are always shown.
                        if (GameMatch.instance.localAvatarID == avatarID || (
                                (team == avatar.team && viewerSheet.seeAllyTraps > 0.0f)
                                                ||
                                (team != avatar.team && viewerSheet.seeEnemyTraps > 0.0f) )) {
                            beaconGO = UnityEngine.Object.Instantiate(this.beaconPrefab, transform.position.ToUnity(), transform.rotation.ToUnity());
                            // Tags the instance with the beacon id so code that finds it through
                            // its Character component can map it back to the entity.
                            beaconGO.AddComponent<Character>().id = beaconID;
                        }
                        // A handle is stored even when beaconGO is null, so the handle table keeps
                        // every beacon id that the comparer checks against the game-state table.
                        handles.beacon.Add(beaconID, new BeaconHandle { gameObject = beaconGO });
                    }
                );

                // Deletions are deferred until Commit because queryClear is still iterating the
                // same handle table.
                var deleter = handles.GetDeferredDeleter(handles.beacon);
                queryClear.Exec<object>(null, gs.comparer.tables, handles,
                    (object gs2, ulong deletedID, ref CompareComponent compareComponent, ulong mineID,
                        ref BeaconHandle beaconHandle) => {
                        deleter.Delete(deletedID);
                        UnityEngine.Object.Destroy(beaconHandle.gameObject);
                    }
                );
                handles.Commit();
            };
        }
    }
}
