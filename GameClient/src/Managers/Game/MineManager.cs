/*
 * Keeps Unity objects for mines in step with the game state's mine table. Each frame the shared
 * comparer diffs a local handle table against the state's mines. Each added mine is joined to its
 * transformation and its owner's sheet params and avatar, and gets a prefab instance only when the
 * local viewer may see it. Every added mine still gets a handle row, so later diffs stay in step.
 * Deleted mines have their object destroyed and their handle removed through a deferred deleter
 * that is committed after the query. Nothing is done while the local client ID is zero.
 */
using UnityEngine;
using Geom = GameClient.Geom;
using Common;
using Common.Game;
using ES;
using Mine = Common.Game.Mine;

namespace GameClient.Managers.Game
{
    public class MineManager : Manager
    {
        /// <summary>
        /// One row per mine known to this client; gameObject stays null for mines the viewer may
        /// not see.
        /// </summary>
        struct MineHandle : ES.IComponent
        {
            public GameObject gameObject;
        }


        /// <summary>
        /// Client-side table set that the comparer diffs against the state's mine table.
        /// </summary>
        class Handles : ES.TableSet<Handles>
        {
            public ES.Table<MineHandle> mine;
        }

        Handles handles = new Handles();

        /// <summary>
        /// Built in the constructor because both queries are prepared against the executor once,
        /// there.
        /// </summary>
        System.Action UpdateMines;

        GameObject minePrefab;

        public MineManager(GameMatch gameMatch, ES.QueryExecutor queryExecutor) : base(gameMatch)
        {
            name = "MineManager";
            UpdateMines = MakeProcessorUpdateMines(queryExecutor);
            minePrefab = UnityEngine.Resources.Load("Prefabs/Mine/Mine") as GameObject;
        }

        public override void FrameUpdate()
        {
            UpdateMines();
        }


        System.Action MakeProcessorUpdateMines(ES.QueryExecutor queryExecutor)
        {
            // The lambda parameters follow this join order: comparer row, mine ID with its
            // Transformation and Mine, then the owner found through Mine.owner with its
            // CharacterSheetParams and Avatar.
            var query = new ES.Query()
                .Join<ES.CompareTables>().Components<ES.CompareComponent>(ts => ts.added)
                .Join<GameStateTables>()
                .Components<Transformation, Mine>(ts => ts.transformation, ts => ts.mine)
                .Join<GameStateTables>(ts => ts.mine, c => c.owner)
                .Components<CharacterSheetParams, Avatar>(ts => ts.characterSheetParams, ts => ts.avatar)
                .Prepare(queryExecutor);

            // Pairs each deleted ID with its stored handle so the matching object can be
            // destroyed.
            var queryClear = new ES.Query()
                .Join<ES.CompareTables>().Components<ES.CompareComponent>(ts => ts.deleted)
                .Join<Handles>().Components<MineHandle>(ts => ts.mine)
                .Prepare(queryExecutor);


            return () =>
            {
                // Without a local client the team lookup below has nothing to read, so neither the
                // diff nor the queries run.
                if (GameMatch.instance.localClientID == 0)
                    return;

                var gs = GameMatch.instance.gamestate;

                // Afterwards added holds mine IDs in the state with no handle yet, and deleted
                // holds handles whose mine is gone.
                gs.comparer.Compare<MineHandle, Mine>(handles.mine, gs.tables.mine);

                if (gs.comparer.tables.added.Count > 0)
                {
                    // The local client's team, compared below with the owning avatar's team.
                    var team = gs.tables.client.GetCopy(GameMatch.instance.localClientID).team;
                    // The viewer's own sheet decides which traps it sees; with no local avatar it
                    // stays zero.
                    gs.tables.characterSheetParams.TryGetCopy(GameMatch.instance.localAvatarID, out var viewerSheet);

                    query.Exec(null, gs.comparer.tables, gs.tables, gs.tables,
                        (GameState gs2, ulong addedID, ref ES.CompareComponent compareComponent, ulong mineID, ref Transformation transform, ref Mine mine,
                          ulong avatarID, ref CharacterSheetParams charSheetParams, ref Avatar avatar) =>
                        {
//                          avatarID                    --ID аватара, который разместил мину
//                          GameMatch.instance.localAvatarID        --ID аватара, за которым следит камера на клиенте

                            GameObject go = null;

                            // A mine is shown to the avatar that placed it, or to a viewer who
                            // has a positive seeAllyTraps (same team) or seeEnemyTraps (other
                            // team).
                            if (GameMatch.instance.localAvatarID == avatarID ||
                                (team == avatar.team && viewerSheet.seeAllyTraps > 0.0f || team != avatar.team && viewerSheet.seeEnemyTraps > 0.0f))
                            {
                                go = Object.Instantiate<GameObject>(minePrefab, Geom.ToUnity(transform.position), Geom.ToUnity(transform.rotation));
                                go.AddComponent<GameClient.Character>().id = mineID;
                            }

                            // Added even when go is null, so the mine is not reported as added
                            // again next frame and its deletion still finds a row.
                            handles.mine.Add(mineID, new MineHandle() { gameObject = go }); 
                        });
                }

                if (gs.comparer.tables.deleted.Count > 0)
                {
                    // Rows are marked through the deferred deleter while queryClear walks
                    // handles.mine, and are only removed by Commit after the query ends.
                    var deleter = handles.GetDeferredDeleter(handles.mine);

                    queryClear.Exec(null, gs.comparer.tables, handles,
                        (GameState gs2, ulong deletedID, ref ES.CompareComponent compareComponent, ulong mineID, ref MineHandle mineHandle) =>
                        {
                            deleter.Delete(deletedID);
                            Object.Destroy(mineHandle.gameObject);
                        });

                    handles.Commit();
                }
            };
        }
    }
}
