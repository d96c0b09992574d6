/*
 * Keeps a fixed pool of fifteen zombie GameObjects in step with the game state's zombie and corpse
 * tables. On each FrameUpdate the manager processor runs first. It reconciles the handle tables
 * with the game state: new zombies claim a pool slot through CreateZombie, deleted zombies either
 * return their slot or move to the corpse table with a death animation and sound, and deleted
 * corpses free their slot. The zombie processor then moves each live zombie toward its game-state
 * transform and sets animator parameters and QTE audio from its state. The handle tables and the
 * zombiePool array are linked through the slot index stored in each handle.
 */
using GameClient.Inventory.Loaders;
using Common.Game;
using UnityEngine;
using ES;
using Common;
using GameClient.Loaders;
using GameClient.Resources;
using GameClient.Audio;

namespace GameClient.Managers.Game
{
	public class ZombieManager : Manager
	{
		public const string ZombieAnimation = "zombie";
		/// <summary>
		/// AdditionalZombieModelNames holds only this name, so GetZombieModelName picks it every
		/// time.
		/// </summary>
		public const string DefaultZombieModelName = "zombie_gia";
		public static string ZombieHeadBonePath = "Skin/Bip01/Bip01 Pelvis/Bip01 Spine/Bip01 Spine1/Bip01 Spine2/Bip01 Neck/Bip01 Head";

		private static readonly string[] AdditionalZombieModelNames =
		{
			DefaultZombieModelName
		};

	 	/// <summary>
	 	/// Hashes are computed once so that per-frame animator calls skip string hashing. The
	 	/// strings must match the animator's parameter names.
	 	/// </summary>
	 	private static class AnimatorHashes
		{
			public static int walk = Animator.StringToHash("walk");
			public static int walkModifier = Animator.StringToHash("walk_modifier");
			public static int reset = Animator.StringToHash("reset");
			public static int respawn = Animator.StringToHash("respawn");
			public static int respawnType = Animator.StringToHash("respawn_type");
			public static int eating = Animator.StringToHash("eating");
			public static int turnLeft = Animator.StringToHash("turn_left");
			public static int turnRight = Animator.StringToHash("turn_right");
			public static int qte = Animator.StringToHash("qte");
			public static int qteZombieWon = Animator.StringToHash("qte_zombie_won");
		};

		/// <summary>
		/// Both tables are keyed by game-state entity id. A handle moves from zombie to corpse when
		/// its zombie dies, and stays there until the corpse entity is deleted.
		/// </summary>
		public class Handles : TableSet<Handles>
		{
			public Table<ZombieHandle> zombie;
			public Table<ZombieHandle> corpse;
		}

		public Handles handles = new Handles();

		/// <summary>
		/// index is the pool slot. state and inited record what was last pushed to the animator, so
		/// the animator is only reprogrammed when the zombie's state changes.
		/// </summary>
		public struct ZombieHandle : IComponent
		{
			public GameObject obj;
			public Transform transform;
			public Rigidbody rigidbody;
			public Animator animator;
			public Zombie.State state;
			public bool inited;
			public int index;
			public float raycastDot;
			public float range;
			public bool isVisible;
			public SingleAudioHandle deathSound;
			public AudioHandle gruntSound;
			public AudioHandle qteLoop;
			public AudioHandle qteEat;
			public AudioHandle qteKnifeHitSound;
		}

		/// <summary>
		/// Caps how many zombies and corpses can be shown at once. CreateZombie skips any added
		/// zombie that finds no free slot.
		/// </summary>
		private const int zombiePoolCount = 15;
		private struct ZombiePoolInstance
		{
			public bool occupied;
			public GameObject obj;
			public Rigidbody body;
		}

		/// <summary>
		/// GetFreeZombie starts scanning here and leaves it on the slot it last handed out.
		/// </summary>
		private int currentPoolRotationIndex;

		ZombiePoolInstance[] zombiePool = new ZombiePoolInstance[zombiePoolCount];

		/// <summary>
		/// Both processors are built once in the constructor, so their queries are prepared only a
		/// single time.
		/// </summary>
		private readonly System.Action updateZombieAction;
		private readonly System.Action updateZombieManager;

		public ZombieManager(GameMatch gameMatch, QueryExecutor queryExecutor) : base(gameMatch)
		{
			name = "ZombieManager";
			updateZombieManager = MakeProcessorUpdateManager(queryExecutor);
			updateZombieAction = MakeProcessorUpdateZombie(queryExecutor);

			InitPool();
		}

		private void InitPool()
		{
			for (var i = 0; i < zombiePoolCount; ++i)
			{
				var zombie = InitZombie(i);
				// Idle pool objects share layer 13 with dead zombies, while CreateZombie moves
				// live ones to layer 12.
				zombie.layer = 13;

				zombiePool[i] = new ZombiePoolInstance
				{
					obj = zombie,
					occupied = false,
					body = zombie.GetComponent<Rigidbody>()
				};
			}
		}

		private void LogParams(Animator animator)
		{
			Debug.Log("Animator.parameters:");
		}

		/// <summary>
		/// Reconciliation runs first, so the update pass only visits handles that match this
		/// frame's game state.
		/// </summary>
		public override void FrameUpdate()
		{
			updateZombieManager();
			//update animations, moving
			updateZombieAction();
		}

		private System.Action MakeProcessorUpdateManager(QueryExecutor queryExecutor)
		{
			// Joining added ids with the transformation table gives each new zombie its starting
			// position.
			var queryAdd = new Query()
			.Join<CompareTables>().Components<CompareComponent>(ts => ts.added)
			.Join<GameStateTables>().Components<Transformation>(ts => ts.transformation)
			.Prepare(queryExecutor);
			var queryDelZombie = new Query()
			.Join<CompareTables>().Components<CompareComponent>(ts => ts.deleted)
			.Join<Handles>().Components<ZombieHandle>(ts => ts.zombie)
			.Prepare(queryExecutor);
			var queryDelCorpse = new Query()
			.Join<CompareTables>().Components<CompareComponent>(ts => ts.deleted)
			.Join<Handles>().Components<ZombieHandle>(ts => ts.corpse)
			.Prepare(queryExecutor);

			return () =>
			{
				var gs = gameMatch.gamestate;

				// After this comparison, comparer.tables.added and comparer.tables.deleted hold
				// the ids that differ between the zombie handles and the game-state zombies.
				gs.comparer.Compare<ZombieHandle, Common.Game.Zombie>(
						handles.zombie, gs.tables.zombie);
				if (!gs.comparer.tables.added.Empty())
					queryAdd.Exec(gs, gs.comparer.tables, gs.tables,
						(GameState gs2, ulong addId, ref CompareComponent add,
							ulong trId, ref Transformation tr) =>
						{
							CreateZombie(addId, tr);
						});

				if (!gs.comparer.tables.deleted.Empty())
				{
					// Removals are queued while the query iterates handles.zombie and are applied
					// by handles.Commit afterward.
					var deleter = handles.GetDeferredDeleter(handles.zombie);

					queryDelZombie.Exec(gs, gs.comparer.tables, handles,
					(GameState gs2, ulong delId, ref CompareComponent del,
						ulong zombieId, ref ZombieHandle handle) =>
					{
						deleter.Delete(delId);
						handle.qteLoop.Fade(2.0f);

						// Without a corpse entry the zombie just disappears and its slot goes
						// straight back to the pool. With one, the handle moves to the corpse
						// table and keeps its slot occupied until the corpse is deleted.
						if (!gs2.tables.corpse.Exists(delId))
						{
							KillZombie(handle.index);
						}
						else
						{
							// Kills by any damage type other than Knife ragdoll the body. A knife
							// kill instead plays the knife hit, chains the death sound, and fires
							// the QTE-lost animation without ragdoll.
							if (gs2.tables.corpse.GetCopy(delId).dmgType != Damage.DamageType.Knife)
							{
								handle.animator.SetTrigger("is_dead");
								handle.obj.GetComponent<SkinAnimationLoader>().RagdollEnabled = true;
								handle.obj.layer = 13;
								AudioEvent3DParent.Create(handle.deathSound, handle.obj);
								handle.deathSound.Play(true);
							}
							else
							{
								AudioEvent3DParent.Create(handle.qteKnifeHitSound, handle.obj);
								handle.qteKnifeHitSound.Play(true);
								var prev = new ChainAudioHandle();
								prev.AddClip(handle.deathSound, 0.8f);
								AudioEvent3DParent.Create(prev, handle.obj);
								prev.Play(true);
								handle.animator.SetTrigger("qte_zombie_lost");
								handle.obj.layer = 13;
							}
							handles.corpse.Add(delId, ref handle);
						}

						handle.obj = null;
						handle.transform = null;
					});
					handles.Commit();
				}

				// This runs after Commit, so corpses added just above are already in
				// handles.corpse when it is compared with the game-state corpse table.
				gs.comparer.Compare<ZombieHandle, Common.Game.Corpse>(
						handles.corpse, gs.tables.corpse);
				if (!gs.comparer.tables.deleted.Empty())
				{
					var deleter = handles.GetDeferredDeleter(handles.corpse);

					queryDelCorpse.Exec(gs, gs.comparer.tables, handles,
					(GameState gs2, ulong delId, ref CompareComponent del,
						ulong zombieId, ref ZombieHandle handle) =>
					{
						deleter.Delete(delId);
						// KillZombie parks the pooled object and marks its slot free for the next
						// CreateZombie.
						KillZombie(handle.index);
						handle.transform = null;
						handle.obj = null;
					});
					handles.Commit();
				}
			};
		}

		/// <summary>
		/// Chooses a random entry and starts an asynchronous load of its skin model before
		/// returning the name.
		/// </summary>
		private static string GetZombieModelName()
		{
			var randomModel = Random.Range(0, AdditionalZombieModelNames.Length);

			var modelName = AdditionalZombieModelNames[randomModel];

			ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(modelName, ResourceType.Skin, ResourceFormat.Model), null);

			return modelName;
		}

		/// <summary>
		/// Builds one pool object with a disabled animator and a kinematic body. The body is placed
		/// at (0, -136, 0), the same spot KillZombie returns it to. The Character id stays equal to
		/// the slot index until CreateZombie assigns an entity id.
		/// </summary>
		private GameObject InitZombie(int index)
		{
			var zombie = new GameObject("Zombie_" + index);

			var skinAnimationLoader = zombie.AddComponent<SkinAnimationLoader>();
			skinAnimationLoader.ItemName = ZombieAnimation;
			// With CullUpdateTransforms, bone transforms are not updated while the renderer is off
			// screen.
			skinAnimationLoader.Animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
			skinAnimationLoader.Animator.enabled = false;

			var skinModelLoader = zombie.AddComponent<SkinModelLoader>();
			skinModelLoader.ItemName = GetZombieModelName();

			var hands = zombie.AddComponent<HandsItemModelLoader>();
			hands.ItemRoot = Utility.FindChildRecursively(zombie.transform, "knifeRootDummy");
			
			var characterComponent = zombie.AddComponent<Character>();
			characterComponent.id = (ulong)index;

			var body = zombie.AddComponent<Rigidbody>();
			body.isKinematic = true;
			body.position = new Vector3(0f, -136f, 0f);

			return zombie;
		}

		/// <summary>
		/// Returns without adding a handle when no slot is free or the animation loader or animator
		/// is missing.
		/// </summary>
		private void CreateZombie(ulong id,	Transformation tr)
		{
			var index = GetFreeZombie();
			if (index < 0)
			{
				return;
			}
			var zombie = zombiePool[index].obj;

			zombie.name = "Zombie_" + id;
			zombie.GetComponent<Character>().id = id;
			// Sets the initial pose directly on the transform. Every later move goes through the
			// rigidbody in the update processor.
			zombie.transform.position = tr.position.ToUnity();
			zombie.transform.rotation = tr.rotation.ToUnity();

			var skinLoader = zombie.GetComponent<SkinAnimationLoader>();
			if (skinLoader == null)
			{
				return;
			}

			var animator = skinLoader.Animator;
			if (animator == null)
			{
				return;
			}

			animator.enabled = true;

			// Starts the first-person QTE layer at zero weight, so it does not affect the pose of
			// a newly spawned zombie.
			var qteLayer = animator.GetLayerIndex("First person qte");
			animator.SetLayerWeight(qteLayer, 0f);

			var body = zombie.GetComponent<Rigidbody>();

			var zombieDeath = AudioClipStore.Add("zombie_death", ResourceType.General, 3, false);
			var zombieReceiveDamage = AudioClipStore.Add("zombie_receive_damage", ResourceType.General, 6, false);
			var zombieQteKnifeHit = AudioClipStore.Add("zombie_qte_knife", ResourceType.General, 1, false);

			var deathSound = new SingleAudioHandle(zombieDeath,
				MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieDeath)
			);
			var gruntSound = new MultipleAudioHandle(zombieReceiveDamage,
				MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieReceiveDamage)
			);


			var qteZombieAttackClip = AudioClipStore.Add("zombie_qte_attack", ResourceType.General, 6, false);

			// Chains eight copies of the attack clip into one handle, which the update processor
			// plays during QteStart.
			var qteLoop = new ChainAudioHandle();
			qteLoop.AppendClip(new SingleAudioHandle(qteZombieAttackClip,
					MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieQte)),
				-0.2f
			);
			qteLoop.AppendClip(new SingleAudioHandle(qteZombieAttackClip,
					MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieQte)),
				-0.2f
			);
			qteLoop.AppendClip(new SingleAudioHandle(qteZombieAttackClip,
					MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieQte)),
				-0.2f
			);
			qteLoop.AppendClip(new SingleAudioHandle(qteZombieAttackClip,
					MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieQte)),
				-0.2f
			);
			qteLoop.AppendClip(new SingleAudioHandle(qteZombieAttackClip,
					MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieQte)),
				-0.2f
			);
			qteLoop.AppendClip(new SingleAudioHandle(qteZombieAttackClip,
					MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieQte)),
				-0.2f
			);
			qteLoop.AppendClip(new SingleAudioHandle(qteZombieAttackClip,
					MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieQte)),
				-0.2f
			);
			qteLoop.AppendClip(new SingleAudioHandle(qteZombieAttackClip,
					MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieQte)),
				-0.2f
			);

			AudioEvent3DParent.Create(qteLoop, zombie);

			var qteZombieEatClip = AudioClipStore.Add("zombie_qte_eat", ResourceType.General, 5, false);

			// Chains four copies of the eat clip, played while the zombie is in the QteWon state.
			var qteEat = new ChainAudioHandle();
			qteEat.AppendClip(new SingleAudioHandle(qteZombieEatClip,
					MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieQte)),
				0.0f
			);
			qteEat.AppendClip(new SingleAudioHandle(qteZombieEatClip,
					MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieQte)),
				0.0f
			);
			qteEat.AppendClip(new SingleAudioHandle(qteZombieEatClip,
					MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieQte)),
				0.0f
			);
			qteEat.AppendClip(new SingleAudioHandle(qteZombieEatClip,
					MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieQte)),
				0.0f
			);
			AudioEvent3DParent.Create(qteEat, zombie);

			var qteKnifeHitSound = new ChainAudioHandle();
			qteKnifeHitSound.AddClip(new SingleAudioHandle(zombieQteKnifeHit,
				MixerGroupManager.GetGroup(MixerGroupManager.Group.ZombieReceiveDamage)),
				0.5f
			);


			// Live zombies use layer 12. The pool and dead zombies use layer 13.
			zombie.layer = 12;

			// inited is false, so the first update pass rebinds the animator before setting its
			// parameters.
			handles.zombie.Add(id, new ZombieHandle()
			{
				obj = zombie,
				transform = zombie.transform,
				inited = false,
				index = index,
				animator = animator,
				rigidbody = body,
				deathSound = deathSound,
				gruntSound = gruntSound,
				qteKnifeHitSound = qteKnifeHitSound,
				qteLoop = qteLoop,
				qteEat = qteEat
			});
		}

		/// <summary>
		/// Scans the slots round-robin starting from the last slot handed out, with at most fifteen
		/// checks, and marks the chosen slot occupied before returning it. For example, if slot 14
		/// is occupied and slot 0 is free, the index wraps to 15 % 15 = 0 and 0 is returned. It
		/// returns -1 only when every slot is occupied.
		/// </summary>
		private int GetFreeZombie()
		{
			for (var i = 0; i < zombiePoolCount; i++)
			{
				if (!zombiePool[currentPoolRotationIndex].occupied)
				{
					zombiePool[currentPoolRotationIndex].occupied = true;
					return currentPoolRotationIndex;
				}

				++currentPoolRotationIndex;
				currentPoolRotationIndex = currentPoolRotationIndex % zombiePoolCount;
			}

			return -1;
		}

		/// <summary>
		/// Returns a slot to its idle state: slot-based name, free flag, parked body, and ragdoll
		/// and animator switched off. The Character id keeps the last entity id.
		/// </summary>
		private void KillZombie(int index)
		{
			zombiePool[index].obj.name = "Zombie_" + index;
			zombiePool[index].occupied = false;
			zombiePool[index].body.position = new Vector3(0f, -136f, 0f);

			var skinLoader = zombiePool[index].obj.GetComponent<SkinAnimationLoader>();

			skinLoader.RagdollEnabled = false;
			skinLoader.Animator.enabled = false;
		}

		/// <summary>
		/// Units per second for MoveTowards during QTE and eating. At 60 frames per second, each
		/// step is about 0.65 / 60 ≈ 0.011 units.
		/// </summary>
		private const float smoothSpeed = 0.65f;

		private System.Action MakeProcessorUpdateZombie(QueryExecutor queryExecutor)
		{
			var query = new Query()
			.Join<Handles>().Components<ZombieHandle>(ts => ts.zombie)
			.Join<GameStateTables>().Components<
				Zombie, BodyVelocity, Transformation>(
				ts => ts.zombie,
				ts => ts.bodyVelocity,
				ts => ts.transformation)
			.Prepare(queryExecutor);

			return () =>
			{
				query.Exec(null, handles, gameMatch.gamestate.tables,
				(GameState gs, ulong handleId, ref ZombieHandle handle,
					ulong zombieId, ref Zombie zombie, ref BodyVelocity bodyVelocity, ref Transformation transformation) =>
				{
					// Skips handles whose GameObject reference is null.
					if (handle.obj == null)
						return;

					// During QTE and eating the body eases toward the target position. In every
					// other state it snaps to the target.
					if (zombie.state == Zombie.State.QteWon ||
						zombie.state == Zombie.State.Eating ||
						zombie.state == Zombie.State.QteStart)
					{
						float step = Time.deltaTime * smoothSpeed;
						handle.rigidbody.MovePosition(Vector3.MoveTowards(handle.rigidbody.position, transformation.position.ToUnity(), step));
					}
					else
					{
						handle.rigidbody.MovePosition(transformation.position.ToUnity());
					}

					if (transformation.rotation.W != 0f)
					{
						handle.rigidbody.MoveRotation(transformation.rotation.ToUnity());
					}

					// These audio calls repeat every frame for the current state. The attack loop
					// fades out whenever the state is anything other than QteStart.
					if (zombie.state == Zombie.State.QteStart)
					{
						handle.qteLoop.Play(true);
					}
					else
					{
						handle.qteLoop.Fade(2.0f);
					}

					if (zombie.state == Zombie.State.QteWon)
					{
						handle.qteEat.Play(true);
					}

					if (zombie.state == Zombie.State.Reset)
					{
						handle.qteEat.Reset();
					}

					var animator = handle.animator;

					// Fast path when the state is unchanged since the last push: only the walk
					// speed is refreshed, and every other parameter keeps its earlier value.
					if (handle.inited && handle.state == zombie.state)
					{
						if (zombie.state == Zombie.State.Walk)
						{
							// Walk playback speed scales with body speed over 0.6. For example, a
							// speed of 1.2 gives a modifier of 2.0.
							animator.SetFloat(AnimatorHashes.walkModifier, bodyVelocity.linearVelocity.Length() / 0.6f);
						}
						return;
					}

					// On the first pass after CreateZombie, Rebind restores the animator's
					// defaults. The reset trigger fires for every state except Spawn.
					if (!handle.inited)
					{
						animator.Rebind();
						if (zombie.state != Zombie.State.Spawn)
						{
							animator.SetTrigger(AnimatorHashes.reset);
						}
					}
					// Each boolean is set from the current state on every state change, so flags
					// left from the previous state are cleared.
					animator.SetBool(AnimatorHashes.walk, zombie.state == Zombie.State.Walk);
					if (zombie.state == Zombie.State.Walk)
					{
						animator.SetFloat(AnimatorHashes.walkModifier, bodyVelocity.linearVelocity.Length() / 0.6f);
					}
					animator.SetBool(AnimatorHashes.respawn, zombie.state == Zombie.State.Spawn);
					animator.SetInteger(AnimatorHashes.respawnType, (int)zombie.spawnType);
					animator.SetBool(AnimatorHashes.eating,
						zombie.state == Zombie.State.QteWon ||
						zombie.state == Zombie.State.Eating);
					animator.SetBool(AnimatorHashes.turnLeft, zombie.state == Zombie.State.TurnLeft);
					animator.SetBool(AnimatorHashes.turnRight, zombie.state == Zombie.State.TurnRight);
					animator.SetBool(AnimatorHashes.qte,
						zombie.state == Zombie.State.QteStart || zombie.state == Zombie.State.Eating);
					if (zombie.state == Zombie.State.Eating)
					{
						animator.SetTrigger(AnimatorHashes.qteZombieWon);
					}
					// Records what was pushed, so the next frame takes the fast path until the
					// state changes.
					handle.inited = true;
					handle.state = zombie.state;
				});
			};
		}

		/// <summary>
		/// Returns null when the id has no live zombie handle. The handle is read as a copy, so the
		/// table is not changed.
		/// </summary>
		public GameObject TryGetZombieGameObject(ulong zombieId)
		{
			ZombieManager.ZombieHandle handle;
			if (handles.zombie.TryGetCopy(zombieId, out handle))
			{
				return handle.obj;
			}

			return null;
		}
	}
}
