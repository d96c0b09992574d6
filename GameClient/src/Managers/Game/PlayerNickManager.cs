/*
 * Shows a nickname above each non-local avatar and, when a non-enemy avatar's entry leaves game
 * state, a death marker above where its nick was. Each frame, the closure built in the constructor
 * first discards all nicks and markers if the local avatar has changed. It then stops while there
 * is no local avatar; otherwise it diffs the nickAbove table against the game-state avatar table
 * through the shared comparer to add and remove nicks. Nick and marker objects come from each
 * avatar's description in AvatarManager, and handlers only keeps references to them keyed by
 * avatar id. RemoveDeathMarkers and RemoveDeathMarker let other code hide markers outside the
 * frame update.
 */
using System.Collections;
using System.Collections.Generic;
using Common;
using Common.Game;
using ES;
using GameClient.Player;
using GameClient.UI.HUD;
using UnityEngine;
using UnityEngine.Profiling;
using Avatar = Common.Game.Avatar;

namespace GameClient.Managers.Game
{
    /// <summary>
    /// Manager for showing/hiding player's nick above head.
    /// </summary>
    public class PlayerNickManager : GameClient.Managers.Game.Manager
    {
        private AvatarManager avatarManager;
        private RaycastManager raycastManager;

        /// <summary>
        /// nickAbove holds one row per avatar with a visible nick; deathMarker holds one row per
        /// shown death marker, keyed by the id of the avatar that left.
        /// </summary>
        private NickHandles handlers = new NickHandles();
        private readonly System.Action<PlayerNickManager> updateManager;
        /// <summary>
        /// Copied from the raycast manager's hit id at the end of each update that has a local
        /// avatar.
        /// </summary>
        public ulong AvatarUnderCrosshairId;

        List<AvatarDescription> descriptionBuffer = new List<AvatarDescription>();
        RaycastHit[] tempHits = new RaycastHit[6];

        HitComparer hitComparer = new HitComparer();

        /// <summary>
        /// Local avatar id seen by the previous update; a change triggers the full reset at the
        /// start of the closure.
        /// </summary>
        ulong prevLocalAvatar;

        private class NickHandles : TableSet<NickHandles>
        {
            public Table<NickHandle> nickAbove;
            public Table<DeathMarkerHandle> deathMarker;
        }

        private class HitComparer : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b)
            {
                if (a.distance > b.distance)
                    return 1;
                if (a.distance < b.distance)
                    return -1;
                return 0;
            }
        }

        public PlayerNickManager(GameMatch gameMatch, QueryExecutor queryExecutor) : base(gameMatch)
        {
            name = "PlayerNickManager";
            updateManager = MakeProcessorUpdateManager(queryExecutor);
            avatarManager = gameMatch.GetAvatarManager();
        }

        public override void FrameUpdate()
        {
            // Resolved on the first frame rather than in the constructor, and looked up again for
            // as long as it stays null.
            if (raycastManager == null)
            {
                raycastManager = gameMatch.GetManager<RaycastManager>();
            }
            updateManager(this);
        }

        private System.Action<PlayerNickManager> MakeProcessorUpdateManager(global::ES.QueryExecutor queryExecutor)
        {
            // Joins each added avatar id to its Avatar, then through Avatar.client to the Client,
            // and through Client.user to the Account whose login becomes the nick.
            var queryAdd = new global::ES.Query()
                .Join<CompareTables>().Components<CompareComponent>((ts) => ts.added)
                .Join<GameStateTables>()
                .Components<Avatar>((ts) => ts.avatar)
                .Join<GameStateTables>((ts) => ts.avatar, ((Avatar c) => c.client))
                .Components<Client>((ts) => ts.client)
                .Join<UserTables>((ts) => ts.client, ((Client c) => c.user))
                .Components<Account>((ts) => ts.account)
                .Prepare(queryExecutor);

            var queryDel = new global::ES.Query()
                .Join<CompareTables>().Components<CompareComponent>((ts) => ts.deleted)
                .Join<NickHandles>()
                .Components<NickHandle>((ts) => ts.nickAbove)
                .Prepare(queryExecutor);

            var queryAll = new global::ES.Query()
                .Join<NickHandles>()
                .Components<NickHandle>((ts) => ts.nickAbove)
                .Prepare(queryExecutor);

            var queryDeathMarker = new global::ES.Query()
                .Join<NickHandles>()
                .Components<DeathMarkerHandle>((ts) => ts.deathMarker)
                .Prepare(queryExecutor);

            return (self) =>
            {
                // A new local avatar changes which nicks and markers should exist, so all are
                // hidden and both tables emptied; the diff below then re-adds nicks for the
                // current state.
                if (prevLocalAvatar != gameMatch.localAvatarID)
                {
                    queryAll.Exec<GameState>(null, handlers, (GameState gs2, ulong handleId, ref NickHandle handle) => { handle.nick.gameObject.SetActive(false); });
                    queryDeathMarker.Exec<GameState>(null, handlers, (GameState gs2, ulong handleId, ref DeathMarkerHandle handle) => { handle.marker.gameObject.SetActive(false); });
                    handlers.nickAbove.Clear();
                    handlers.deathMarker.Clear();
                    prevLocalAvatar = gameMatch.localAvatarID;
                    handlers.Commit();
                }

                // With no local avatar nothing is added or removed, and AvatarUnderCrosshairId
                // keeps its last value.
                if (gameMatch.localAvatarID == 0)
                    return;
                var gs = gameMatch.gamestate;

                gs.comparer.Compare(handlers.nickAbove, gs.tables.avatar);

                if (gs.comparer.tables.added.count > 0)
                {
                    // The local avatar never gets a nick row, so it shows up as added on every
                    // frame; the query is skipped when it is the only added id.
                    if (gs.comparer.tables.added.count > 1 || gs.comparer.tables.added.ids[0] != gameMatch.localAvatarID)
                    {
                        queryAdd.Exec(gs, gs.comparer.tables, gs.tables, gs.tables, gs.profiles,
                            (GameState gs2, ulong addId, ref CompareComponent add,
                                ulong avatarId, ref Avatar avatar,
                                ulong clientId, ref Client client,
                                ulong userId, ref Account user) =>
                            {
                                if (gameMatch.localAvatarID != addId)
                                {
                                    var zz = avatarManager.GetAvatarDescription(avatarId);
                                    // Without a description no row is added, so the avatar shows
                                    // up as added again on the next frame and is retried.
                                    if (zz == null)
                                    {
                                        return;
                                    }
                                    var nick = zz.nickAbove;
                                    nick.IsSelf = zz.isLocalAvatar;
                                    string truncName = user.login;
                                    // Logins are cut to 12 characters; for example, a 19-character
                                    // login keeps only its first 12.
                                    if (truncName.Length > 12)
                                    {
                                        truncName = truncName.Substring(0, 12);
                                    }
                                    nick.Name = truncName;
                                    nick.AvatarId = avatarId;
                                    nick.Manager = this;
                                    nick.AvatarManager = avatarManager;
                                    nick.avatarDescription = zz;
                                    nick.gameObject.SetActive(true);
                                    // The row is keyed by avatarId, the same id the comparer diffs
                                    // against the avatar table.
                                    handlers.nickAbove.Add(avatarId, new NickHandle() { nick = nick });
                                }
                            });
                    }
                }

                if (!gs.comparer.tables.deleted.Empty())
                {
                    // Rows are removed only at Commit, after the query has finished iterating
                    // nickAbove.
                    var deleter = handlers.GetDeferredDeleter(handlers.nickAbove);

                    queryDel.Exec(gs, gameMatch.gamestate.comparer.tables, handlers,
                        (GameState gs2, ulong delId, ref CompareComponent del, ulong handleId, ref NickHandle handle) =>
                        {
                            handle.nick.gameObject.SetActive(false);
                            deleter.Delete(handleId);
                            // A death marker is placed only while there is a local avatar, only
                            // for an avatar other than the local one, and only for avatars not
                            // flagged as enemies.
                            if (gameMatch.localAvatarID != 0 && gameMatch.localAvatarID != delId && !handle.nick.avatarDescription.isEnemy)
                            {
                                var m = handle.nick.avatarDescription.deathMarker;
                                m.Id = handleId;
                                m.Manager = this;
                                m.AvatarManager = avatarManager;
                                // The marker is raised 0.8 units above the last nick position.
                                m.Position = handle.nick.NickPosition + Vector3.up * 0.8f;
                                m.gameObject.SetActive(true);
                                // AddReplace overwrites an existing marker row for the same id
                                // instead of adding a second one.
                                handlers.deathMarker.AddReplace(handleId, new DeathMarkerHandle { marker = m });
                            }
                        });
                    handlers.Commit();
                }
                self.AvatarUnderCrosshairId = raycastManager.hitMannequinID;
            };
        }

        /// <summary>
        /// Hides every shown marker and empties the table directly, without a deferred deleter.
        /// </summary>
        public void RemoveDeathMarkers()
        {
            for (var i = 0; i < handlers.deathMarker.count; i++)
            {
                handlers.deathMarker.data[i].marker.gameObject.SetActive(false);
            }
            handlers.deathMarker.Clear();
        }

        /// <summary>
        /// Does nothing when no marker is stored for the id.
        /// </summary>
        public void RemoveDeathMarker(ulong id)
        {
            var handle = new DeathMarkerHandle();
            if (handlers.deathMarker.TryGetCopy(id, out handle))
            {
                handle.marker.gameObject.SetActive(false);
                handlers.deathMarker.Delete(id);
            }
        }

        private struct NickHandle : IComponent
        {
            public NickAbove nick;
        }

        private struct DeathMarkerHandle : IComponent
        {
            public DeathMarker marker;
        }
    }
}
