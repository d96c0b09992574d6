/*
 * Mirrors the game state's grenade entities as Unity objects. On each frame update with a nonzero
 * local client id, the handle table is compared with the game-state grenade table. Added ids get a
 * grenade prefab instance at their transformation, while deleted ids have their object destroyed
 * and their row removed. Once the changes are committed, every remaining grenade object follows
 * its game-state position and is spun by its velocity.
 */
using System;
using UnityEngine;
using Common;
using Common.Game;
using ES;
using BEPUutilities;

namespace GameClient.Managers.Game
{
    public class GrenadeManager : Manager
    {
        #region Implementation Details
        public GrenadeManager(GameMatch gameMatch, QueryExecutor queryExecutor) : base(gameMatch) {
            name = "GrenadeManager";
            // The three queries are prepared once against the executor, and the returned closure
            // reuses them every frame.
            updateGrenades = MakeProcessorUpdateGrenades(queryExecutor);
            grenadePrefab = UnityEngine.Resources.Load("Prefabs/Grenade/F1_grenade_tpn") as GameObject;
        }

        override public void FrameUpdate() {
            updateGrenades();
        }
        #endregion

        #region Functions

        private struct GrenadeHandle : IComponent
        {
            public GameObject gameObject;
        }

        private class Handles : TableSet<Handles>
        {
            public Table<GrenadeHandle> grenade;
        }

        private Action updateGrenades;
        private GameObject grenadePrefab;
        readonly private Handles handles = new Handles();

        private Action MakeProcessorUpdateGrenades(QueryExecutor queryExecutor)
        {
            var queryAdd = new Query().Join<CompareTables>().Components<CompareComponent>(ts => ts.added).Join<GameStateTables>().Components<Transformation>(ts => ts.transformation).Prepare(queryExecutor);
            var queryClear = new Query().Join<CompareTables>().Components<CompareComponent>(ts => ts.deleted).Join<Handles>().Components<GrenadeHandle>(ts => ts.grenade).Prepare(queryExecutor);
            var queryAll = new Query().Join<Handles>().Components<GrenadeHandle>(ts => ts.grenade).Join<GameStateTables>().Components<Transformation, BodyVelocity>(ts => ts.transformation, ts => ts.bodyVelocity).Prepare(queryExecutor);

            return () =>
            {
                // A zero local client id means no grenade objects are created, removed or moved
                // this frame.
                if (GameMatch.instance.localClientID == 0)
                    return;

                var gs = GameMatch.instance.gamestate;
                // Fills the comparer's added and deleted sets, which the two queries below read.
                gs.comparer.Compare(handles.grenade, gs.tables.grenade);
                var localClient = gs.tables.client.GetCopy(GameMatch.instance.localClientID);

                queryAdd.Exec(gs, gs.comparer.tables, gs.tables, (GameState gs2, ulong addedID, ref CompareComponent compareComponent, ulong grenadeID, ref Transformation transform) =>
                {
                    GameObject grenadeObject = null;

                    grenadeObject = (GameObject) UnityEngine.Object.Instantiate(grenadePrefab, Geom.ToUnity(transform.position),
                            Geom.ToUnity(transform.rotation));

                    handles.grenade.Add(grenadeID, new GrenadeHandle() { gameObject = grenadeObject});
                }
                );

                {
                    // Deletions are collected and applied at Commit, so the handle table is not
                    // changed while queryClear runs over it.
                    var deleter = handles.GetDeferredDeleter(handles.grenade);
                    queryClear.Exec(gs, gs.comparer.tables, handles, (GameState gs2, ulong deletedID, ref CompareComponent compareComponent, ulong grenadeID, ref GrenadeHandle grenadeHandle) =>
                    {
                        deleter.Delete(deletedID);
                        UnityEngine.Object.Destroy(grenadeHandle.gameObject);
                    }
                    );
                }

                // Applies the pending deletions before queryAll runs, so destroyed objects are not
                // touched there.
                handles.Commit();

                queryAll.Exec(gs, handles, gs.tables, (GameState gs2, ulong grenadeID, ref GrenadeHandle grenadeHandle, ulong transformID, ref Transformation transform, ref BodyVelocity bodyVelocity) =>
                    {
                        grenadeHandle.gameObject.transform.position = Geom.ToUnity(transform.position);
                        UnityEngine.Vector3 velocity = Geom.ToUnity(bodyVelocity.linearVelocity);
                        // The velocity is scaled by a random factor from 70 to 100 and applied as
                        // Euler degrees each frame: a velocity of (0, 0, 1) with a factor of 85
                        // rotates the object 85 degrees about z.
                        velocity *= 70 + UnityEngine.Random.value * 30;
                        grenadeHandle.gameObject.transform.rotation *= UnityEngine.Quaternion.Euler(velocity);
                    }
                );
            };
        }

        #endregion
    }
}
