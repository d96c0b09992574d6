/*
 * Keeps pooled scene objects in step with the game-state drops, and plays sound and particles for
 * pickup events. The constructor pre-instantiates ammo boxes, medkits and health particle systems
 * into queues and parks the boxes and medkits out of sight. Each frame the delegate runs two
 * compare passes over the shared comparer. The first pass takes a pooled object for each new drop
 * visible to the local team and returns the objects of removed drops to their pool. The second
 * pass mirrors pickup-effect ids so each effect plays once. The first pass must finish before the
 * second comparison, because both read the same gs.comparer.tables.
 */
using Common;
using Common.Game;
using ES;
using GameClient.Audio;
using GameClient.Resources;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace GameClient.Managers.Game {
    public class PickupManager : Manager {
        private System.Action updatePickups;
        private GameObject pickupAmmoPrefab;
        /// <summary>
        /// The prefab's own position is used as an offset and added to each drop's position, so the
        /// model sits where the prefab places it relative to its origin.
        /// </summary>
        private Vector3 pickupAmmoOffset;
        private GameObject pickupHealthPrefab;
        private Vector3 pickupHealthOffset;
        /// <summary>
        /// Both queues can grow past their initial size: an object instantiated while a queue is
        /// empty is enqueued like any other when its drop is deleted.
        /// </summary>
        private Queue<Pickup> ammoPool;
        private Queue<Pickup> healthPool;
        /// <summary>
        /// Used round-robin: a system is dequeued and then enqueued again right after it starts
        /// playing.
        /// </summary>
        private Queue<ParticleSystem> healthPickupEffectPool;
        private const int ammoPoolSize = 15;
        private const int healthPoolSize = 7;

        /// <summary>
        /// The dropType is kept so that, on deletion, the object goes back to the queue it came
        /// from.
        /// </summary>
        private struct PickupHandle : IComponent {
            public Pickup pickup;
            public DropType dropType;
        }

        private class Handles : TableSet<Handles> {
            public Table<PickupHandle> pickup;
            /// <summary>
            /// Holds only ids. An effect id enters it when its sound has played, so later
            /// comparisons do not report the same effect again.
            /// </summary>
            public Table<EmptyIdComponent> pickupEffects;
        }
        private readonly Handles handles = new Handles();

        public PickupManager(GameMatch gameMatch, QueryExecutor queryExecutor)
        : base(gameMatch) {
            name = "PickupManager";
            updatePickups = MakeProcessorUpdatePickups(queryExecutor);
            pickupAmmoPrefab = UnityEngine.Resources.Load("Prefabs/Pickup/Drop_box_v2") as GameObject;
            pickupAmmoOffset = pickupAmmoPrefab.transform.position;
            pickupHealthPrefab = UnityEngine.Resources.Load("Prefabs/Pickup/Drop_medical_kit_v2") as GameObject;
            pickupHealthOffset = pickupHealthPrefab.transform.position;

            ammoPool = new Queue<Pickup>(ammoPoolSize);
            for (int i = 0; i < ammoPoolSize; i++)
            {
                GameObject go = UnityEngine.Object.Instantiate(pickupAmmoPrefab);
                // Pooled objects stay active and are hidden by moving them far below the level; on
                // return to the pool they are also deactivated.
                go.transform.position = new Vector3(0f, -200f, 0f);
                ammoPool.Enqueue(go.GetComponent<Pickup>());
            }

            healthPool = new Queue<Pickup>(healthPoolSize);
            for (int i = 0; i < healthPoolSize; i++)
            {
                GameObject go = UnityEngine.Object.Instantiate(pickupHealthPrefab);
                go.transform.position = new Vector3(0f, -200f, 0f);
                healthPool.Enqueue(go.GetComponent<Pickup>());
            }

            const int healthEffectPoolSize = 5;
            var healthPickupEffect = UnityEngine.Resources.Load<ParticleSystem>("Prefabs/Pickup/Health_red_cross");
            healthPickupEffectPool = new Queue<ParticleSystem>(healthEffectPoolSize);
            for (int i = 0; i < healthEffectPoolSize; i++)
            {
                var particle = UnityEngine.Object.Instantiate(healthPickupEffect);
                // Stopped at once so the pooled systems don't play until a health pickup places
                // them.
                particle.Stop();
                healthPickupEffectPool.Enqueue(particle);
            }

            // The same Add calls are made again for each pickup effect, where their return value
            // builds the audio handle.
            GameClient.Audio.AudioClipStore.Add("pickup_ammo", GameClient.Resources.ResourceType.General, 1);
            GameClient.Audio.AudioClipStore.Add("pickup_medkit", GameClient.Resources.ResourceType.General, 1);
        }

        /// <summary>
        /// Destroys the GameObjects of the pickups held by live handles and leaves the pooled
        /// queues untouched.
        /// </summary>
        public void Reset() {
            for (int i = 0; i < handles.pickup.Count; i++)
            {
                UnityEngine.Object.Destroy(handles.pickup.data[i].pickup.gameObject);
            }
            // After Clear the handle table is empty, so the comparer reports every drop still in
            // the game state as added on the next frame.
            handles.pickup.Clear();
        }

        public override void FrameUpdate() {
            updatePickups();
        }

        private System.Action MakeProcessorUpdatePickups(QueryExecutor queryExecutor) {
            var query = new Query()
                .Join<CompareTables>()
                    .Components((CompareTables ts) => ts.added)
                .Join<GameStateTables>()
                    .Components((GameStateTables ts) => ts.drop, (GameStateTables ts) => ts.transformation)
                .Prepare(queryExecutor);

            var queryClear = new Query()
                .Join<CompareTables>()
                    .Components((CompareTables ts) => ts.deleted)
                .Join<Handles>()
                    .Components((Handles ts) => ts.pickup)
                .Prepare(queryExecutor);

            var queryEffectsAdd = new Query()
				.Join<CompareTables>()
					.Components((CompareTables ts) => ts.added)
				.Join<GameStateTables>()
					.Components((GameStateTables ts) => ts.pickupEffect)
				.Join<GameStateTables>(	(GameStateTables ts) => ts.pickupEffect,
										(PickupEffect c) => c.pickuper )
                        .Components((GameStateTables ts) => ts.transformation)
				.Prepare(queryExecutor);

			var queryEffectsDel = new Query()
				.Join<CompareTables>()
					.Components((CompareTables ts) => ts.deleted)
				.Prepare(queryExecutor);

            return delegate {
                if (GameMatch.instance.localClientID == 0)
                    return;

                ulong localTeam = 0;
                // With no local avatar, localTeam stays 0 and only drops with team 0 pass the
                // filter below.
                Common.Game.Avatar localAvatar = new Common.Game.Avatar();
                if (GameMatch.instance.gamestate.tables
                    .avatar.TryGetCopy(GameMatch.instance.localAvatarID, out localAvatar))
                {
                    localTeam = localAvatar.team;
                }

                var gs = GameMatch.instance.gamestate;
                // The first comparison: its added and deleted lists serve only the two drop
                // queries that follow.
                gs.comparer.Compare(handles.pickup, gs.tables.drop, false);
                if (gs.comparer.tables.added.Count > 0) {
                    // add
                    query.Exec<GameState>(gs, gs.comparer.tables, gs.tables,
                        (GameState gs2, ulong addedID, ref CompareComponent compareComponent, ulong dropID, ref Drop drop, ref Transformation transform) => {
                            // Team 0 marks a drop shown to everyone. Example: with localTeam 2,
                            // drops with team 2 or 0 are placed and a team 3 drop is skipped; a
                            // skipped drop gets no handle.
                            if (drop.team != localTeam && drop.team != 0)
                                return;

                            Pickup pickup = null;
                            if (drop.type == DropType.Ammo)
                            {
                                // An empty pool does not block the drop; a fresh instance is made
                                // instead.
                                if (ammoPool.Count == 0)
                                {
                                    GameObject go = UnityEngine.Object.Instantiate(pickupAmmoPrefab);
                                    pickup = go.GetComponent<Pickup>();
                                }
                                else
							    {
                                    pickup = ammoPool.Dequeue();
                                }
                                pickup.gameObject.SetActive(true);
                                // SetActive is needed because a returned object was deactivated
                                // when it went back to its pool.
                                pickup.transform.position = transform.position.ToUnity() + pickupAmmoOffset;
                            }
                            else
                            {
                                if (healthPool.Count == 0)
                                {
                                    GameObject go = UnityEngine.Object.Instantiate(pickupHealthPrefab);
                                    pickup = go.GetComponent<Pickup>();
                                }
                                else
                                {
                                    pickup = healthPool.Dequeue();
                                }

                                pickup.gameObject.SetActive(true);
                                pickup.transform.position = transform.position.ToUnity() + pickupHealthOffset;
                            }
                            // The handle keeps the pooled Pickup so the deletion pass can return
                            // that same object.
                            handles.pickup.Add(dropID,
                                new PickupHandle {
                                    pickup = pickup,
                                    dropType = drop.type
                                });
                        }
                    );
                }
                if (gs.comparer.tables.deleted.Count > 0) {
                    // Deletion is deferred until Commit because queryClear iterates handles.pickup
                    // while this runs.
                    var deleter = handles.GetDeferredDeleter(handles.pickup);
                    queryClear.Exec<GameState>(gs, gs.comparer.tables, handles,
                        (GameState gs2, ulong deletedID, ref CompareComponent compareComponent, ulong mineID, ref PickupHandle pickupHandle) => {
                            deleter.Delete(deletedID);
                            if (pickupHandle.dropType == DropType.Ammo)
                            {
                                ammoPool.Enqueue(pickupHandle.pickup);
                            }
                            else
                            {
                                healthPool.Enqueue(pickupHandle.pickup);
                            }

                            // Parks the object below the level at the same spot the constructor
                            // used, so pooled objects look the same whether fresh or returned.
                            pickupHandle.pickup.transform.localPosition = new Vector3(0f, -200f, 0f);
                            pickupHandle.pickup.gameObject.SetActive(false);
                        }
                    );
                    handles.Commit();
                }

                // Reuses gs.comparer.tables, which replaces the drop results; nothing above may
                // read them after this call.
                gs.comparer.Compare(handles.pickupEffects, gs.tables.pickupEffect, false);
                if (gs.comparer.tables.added.Count > 0) {
                    queryEffectsAdd.Exec(handles,
                        gs.comparer.tables,
                        gs.tables,
                        gs.tables,
                        (Handles handles_,
                        ulong addedId, ref CompareComponent compareComponent,
                        ulong effectId, ref PickupEffect serverPickupEffect,
                        ulong avatarId, ref Transformation transformation) => {

                            // Recording the id first means the effect counts as handled even when
                            // its sound and particles are skipped.
                            handles_.pickupEffects.Add(effectId);
                            string pickUpSFX = serverPickupEffect.type == DropType.Ammo ? "pickup_ammo" : "pickup_medkit";
                            AudioMixerGroup group = null;
                            // The pickuper decides the mix: the local avatar's own pickups use the
                            // first-person group, everyone else's the third-person group.
                            if (serverPickupEffect.pickuper == GameMatch.instance.localAvatarID)
                                group = MixerGroupManager.GetFirstPersonGroup(MixerGroupManager.Group.PlayerPickups);
                            else
                                group = MixerGroupManager.GetThirdPersonGroup(MixerGroupManager.Group.PlayerPickups);

                            var pickUpaudioHandle = new SingleAudioHandle(AudioClipStore.Add(pickUpSFX, ResourceType.General, 1), group);

                            // The local avatar's pickup sound follows the listener; another
                            // avatar's is placed at that avatar's position.
                            if (serverPickupEffect.pickuper == GameMatch.instance.localAvatarID)
                                new AudioEvent3DListener(pickUpaudioHandle);
                            else
                                new AudioEvent3DPos(pickUpaudioHandle, transformation.position.ToUnity());


                            pickUpaudioHandle.Play();

                            // The red-cross particles show only for health taken by another
                            // avatar, never for the local avatar's own pickup.
                            if (serverPickupEffect.type == DropType.Health && serverPickupEffect.pickuper != GameMatch.instance.localAvatarID)
                            {
                                ParticleSystem ps;
                                // The pool only runs out if it started empty, since every system
                                // used is enqueued again below.
                                if (healthPickupEffectPool.Count > 0)
                                {
                                    ps = healthPickupEffectPool.Dequeue();
                                }
                                else
                                {
                                    ps = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load<ParticleSystem>("Prefabs/Pickup/Health_red_cross"));
                                }

                                // Placed one unit above the pickuper's position.
                                ps.transform.localPosition = transformation.position.ToUnity() + new Vector3(0f, 1f, 0f);
                                // Resetting time makes a reused system restart from its beginning
                                // even if it is still playing.
                                ps.time = 0f;
                                ps.Play();

                                healthPickupEffectPool.Enqueue(ps);
                            }
                        }
                    );
                }

                if (gs.comparer.tables.deleted.Count > 0)
                {
                    queryEffectsDel.Exec(handles, gs.comparer.tables,
                        delegate(Handles handles_, ulong delId, ref CompareComponent compareComponent) {
                            // This query iterates only the comparer's deleted list, not handles,
                            // so the id can be deleted at once without a deferred deleter.
                            handles_.pickupEffects.Delete(delId);
                        }
                    );
                }
            };
        }
    }
}
