/*
 * Turns game-state effect records into client visuals and sounds each frame. The shot, hit and
 * explosion tables of gameMatch.gamestate are diffed against private handle tables through the
 * shared comparer. Ids reported as added get muzzle flashes, shell ejections, tracers, decals,
 * impact particles or explosion objects. Ids reported as deleted lose their handles, and explosion
 * objects are destroyed. Hits are re-raycast on the client from the shooter's eye or muzzle, and
 * the struck collider's physics material name picks the decal, particle and sound. Prefabs,
 * particle systems and muzzle pools load asynchronously, so their visuals are left out until a
 * load completes.
 */
using System;
using System.Collections.Generic;
using BestHTTP.JSON;
using Common.Debug;
using Common.Game;
using static Common.Game.Damage;
using ES;
using GameClient.Audio;
using GameClient.Inventory.Loaders;
using GameClient.Loaders;
using GameClient.Player;
using GameClient.Pools;
using GameClient.Resources;

namespace GameClient.Managers.Game {
	using UnityEngine;

	public partial class EffectManager : Manager {
		/// <summary>
		/// Maps a physics material name to a hit particle resource name; several keys share
		/// resources, e.g. Sand uses concrete_hit and Default uses wood_hit.
		/// </summary>
		public static readonly Dictionary<string, string> HitParticleEffects = new Dictionary<string, string> {
			{"Default", "wood_hit"},
			{"Brick", "brick_hit"},
			{"Concrete", "concrete_hit"},
			{"Wood", "wood_hit"},
			{"Metal", "metal_hit"},
			{"Glass", "glass_hit"},
			{"Sand", "concrete_hit"},
			{"Meat", "meat_hit"}
		};

		/// <summary>
		/// Same material-name keys as HitParticleEffects, mapped to hit sound names with the same
		/// sharing.
		/// </summary>
		public static readonly Dictionary<string, string> HitSoundEffects = new Dictionary<string, string> {
			{"Default", "wood_hit"},
			{"Brick", "brick_hit"},
			{"Concrete", "concrete_hit"},
			{"Wood", "wood_hit"},
			{"Metal", "metal_hit"},
			{"Glass", "glass_hit"},
			{"Sand", "concrete_hit"},
			{"Meat", "meat_hit"}
		};

		/// <summary>
		/// Two footstep sound variants per surface material name.
		/// </summary>
		public static readonly Dictionary<string, string[]> StepSoundEffects = new Dictionary<string, string[]> {
			{"Gravel", new[] {"step_gravel_1", "step_gravel_2"}}
			, {"Concrete", new[] {"step_concrete_1", "step_concrete_2"}}
			, {"Metal", new[] {"step_metal_1", "step_metal_2"}}
			, {"Wood", new[] {"step_wood_1", "step_wood_2"}}
		};

		/// <summary>
		/// Static, so shared by every EffectManager instance; SprayBlood appends four Droplet
		/// values per call.
		/// </summary>
		private static List<Droplet> droplets = new List<Droplet>(128);

		private readonly AvatarManager avatarManager;
		/// <summary>
		/// Per-frame closures built once in the constructor around prepared queries.
		/// </summary>
		private readonly Action updateManager;
		private readonly Action updateExplosions;

		/// <summary>
		/// Mirror of the game-state effect tables: an id present here has already been turned into
		/// a visual, so comparing these tables with the game state yields only new and removed
		/// effects.
		/// </summary>
		private Handles handles = new Handles();
		private readonly Dictionary<string, WeaponParticlesShotEffectPool> weaponParticlesShotEffectPools = new Dictionary<string, WeaponParticlesShotEffectPool>();
		private readonly HitEffectPool hitEffectPool = new HitEffectPool();
		private ParticleEmitter particleEmitter = new ParticleEmitter();

		/// <summary>
		/// Seconds a tracer flies when its ray hits nothing; this also fixes its travel length.
		/// </summary>
		public const float EffectLifeTime = 2;
		/// <summary>
		/// Stays null until the load started in the constructor completes; explosions added before
		/// then only play their sound.
		/// </summary>
		private GameObject explosionPrefab;

		public EffectManager(GameMatch gameMatch, QueryExecutor queryExecutor) : base(gameMatch) {
			name = "EffectManager";
			avatarManager = gameMatch.GetAvatarManager();
			updateManager = MakeProcessorUpdateManager(queryExecutor);
			updateExplosions = MakeProcessorUpdateExplosion(queryExecutor);

			ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource("explosion_grenade", ResourceType.General, ResourceFormat.ParticlesEffect), asset => { explosionPrefab = asset as GameObject; });
		}

		/// <summary>
		/// Runs the shot/hit processor, then the explosion processor, then the hit pool's own
		/// update; both processors share gamestate.comparer and read its results right after each
		/// Compare, before the next one.
		/// </summary>
		public override void FrameUpdate() {
			updateManager();
			updateExplosions();
			hitEffectPool.FrameUpdate();
		}

		/// <summary>
		/// Default avatars always use their first weapon; the local avatar is matched against the
		/// first-person primary and secondary descriptions; other avatars are searched by
		/// currentWeaponItemId. weaponDescription stays null if the avatar is unknown or no id
		/// matches.
		/// </summary>
		private void GetAvatarAndWeaponDescription(ulong id, out AvatarDescription avatarDescription, out WeaponDescription weaponDescription) {
			avatarDescription = avatarManager.GetAvatarDescription(id);
			weaponDescription = null;
			if (null != avatarDescription) {
				if (avatarDescription.isDefault) {
					weaponDescription = avatarDescription.weaponDescriptions[0];
				} else {
					var weaponItemId = avatarDescription.currentWeaponItemId;
					weaponDescription = null;
					if (avatarDescription.isLocalAvatar) {
						if (avatarManager.firstPersonPrimaryWeaponDescription.id == weaponItemId)
							weaponDescription = avatarManager.firstPersonPrimaryWeaponDescription;
						else if (avatarManager.firstPersonSecondaryWeaponDescription.id == weaponItemId)
							weaponDescription = avatarManager.firstPersonSecondaryWeaponDescription;
					} else
						for (var i = 0; i < avatarDescription.weaponDescriptions.Count; i++)
							if (avatarDescription.weaponDescriptions[i].id == weaponItemId) {
								weaponDescription = avatarDescription.weaponDescriptions[i];
								break;
							}
				}
			}
		}

		/// <summary>
		/// One query pairs each added comparer id with its ExplosionEffect row, the other pairs
		/// each deleted id with its handle.
		/// </summary>
		private Action MakeProcessorUpdateExplosion(QueryExecutor queryExecutor) {
			var queryAddExplosionEffect = new Query()
				.Join<CompareTables>().Components(ts => ts.added)
				.Join<GameStateTables>().Components(ts => ts.explosionEffect)
				.Prepare(queryExecutor);
			var queryDelExplosionEffect = new Query()
				.Join<CompareTables>().Components(ts => ts.deleted)
				.Join<Handles>().Components(ts => ts.explosionEffect)
				.Prepare(queryExecutor);

			return () => {
				var gs = gameMatch.gamestate;
				// Fills gs.comparer.tables with ids present in only one of the two tables; the two
				// passes below read them immediately.
				gs.comparer.Compare(handles.explosionEffect, gs.tables.explosionEffect);

				if (gs.comparer.tables.added.count > 0) {
					queryAddExplosionEffect.Exec(gs, gs.comparer.tables, gs.tables, (GameState gs2, ulong addedID, ref CompareComponent compareComponent, ulong explosionId, ref ExplosionEffect explosionEffect) => {
						GameObject explosion = null;
						if (explosionPrefab != null) {
							explosion = Object.Instantiate(explosionPrefab, Geom.ToUnity(explosionEffect.position), Quaternion.identity);
							// The handle carries the instantiated object so the delete pass can
							// destroy it; with no prefab loaded, no handle is recorded.
							handles.explosionEffect.Add(explosionId, new ExplosionEffectHandle{gameObject = explosion});
						}
						AudioManager.PlayGrenadeExplosion(Geom.ToUnity(explosionEffect.position));
					});
				}

				if (gs.comparer.tables.deleted.count > 0) {
					// The query walks handles.explosionEffect itself, so removals are queued
					// through the deferred deleter and applied by handles.Commit after the walk.
					var deleter = handles.GetDeferredDeleter(handles.explosionEffect);
					queryDelExplosionEffect.Exec(gs, gs.comparer.tables, handles, (GameState gs2, ulong deletedID, ref CompareComponent compareComponent, ulong explosionId, ref ExplosionEffectHandle explosionEffectHandle) => {
						deleter.Delete(deletedID);
						Object.Destroy(explosionEffectHandle.gameObject);
					});
					handles.Commit();
				}
			};
		}

		private struct ExplosionEffectHandle : IComponent {
			public GameObject gameObject;
		}

		private struct WeaponShotEffectHandle : IComponent {
		}

		private struct WeaponHitEffectHandle : IComponent {
		}

		/// <summary>
		/// The hit query follows each WeaponHitEffect's shooter id into the transformation table,
		/// so the callback receives the shooter's id and position.
		/// </summary>
		private Action MakeProcessorUpdateManager(QueryExecutor queryExecutor) {
			var queryAddShotEffect = new Query()
				.Join<CompareTables>().Components(ts => ts.added)
				.Join<GameStateTables>().Components(ts => ts.weaponShotEffect)
				.Prepare(queryExecutor);
			var queryDelShotEffect = new Query()
				.Join<CompareTables>().Components(ts => ts.deleted)
				.Prepare(queryExecutor);

			var queryAddHitEffect = new Query()
				.Join<CompareTables>().Components(ts => ts.added)
				.Join<GameStateTables>().Components(ts => ts.weaponHitEffect)
				.Join<GameStateTables>(ts => ts.weaponHitEffect, c => c.shooter).Components(ts => ts.transformation)
				.Prepare(queryExecutor);
			var queryDelHitEffect = new Query()
				.Join<CompareTables>().Components(ts => ts.deleted)
				.Prepare(queryExecutor);

			return () => {
				// Shot pass: each new id plays the local shot animation when the shooter is local,
				// and gets a handle plus muzzle and shell effects when its weapon loader is known.
				gameMatch.gamestate.comparer.Compare(handles.shotEffect, gameMatch.gamestate.tables.weaponShotEffect);
				if (!gameMatch.gamestate.comparer.tables.added.Empty()) {
					queryAddShotEffect.Exec(null, gameMatch.gamestate.comparer.tables, gameMatch.gamestate.tables,
						(GameState gs, ulong addId, ref CompareComponent add, ulong weaponShotEffectId, ref WeaponShotEffect weaponShotEffect) => {
							var weaponOwnerId = weaponShotEffect.shooter;
							AvatarDescription avatarDescription;
							WeaponDescription weaponDescription;
							GetAvatarAndWeaponDescription(weaponOwnerId, out avatarDescription, out weaponDescription);
							if (null != avatarDescription) {
								if (avatarDescription.isLocalAvatar) {
									avatarManager.LocalWeaponAnimationController.PlayShotAnimation();
								}
								if (weaponDescription != null && weaponDescription.weaponLoader != null) {
									// Marks the id as handled so later Compares stop reporting it
									// as added.
									handles.shotEffect.Add(weaponShotEffectId);
									// The local flag selects the first-person shell resource and
									// the muzzle flash layer.
									CreateWeaponShotEffect(this, weaponShotEffectId, weaponDescription.weaponLoader, gameMatch.localAvatarID == avatarDescription.id);
								}
							}

						});
				}
				if (!gameMatch.gamestate.comparer.tables.deleted.Empty()) {
					queryDelShotEffect.Exec(null, gameMatch.gamestate.comparer.tables, (GameState gs, ulong delId, ref CompareComponent del) => {
						handles.shotEffect.Delete(delId);
					});
				}

				// Hit pass starts only after the shot pass has consumed the comparer's results.
				gameMatch.gamestate.comparer.Compare(handles.hitEffect, gameMatch.gamestate.tables.weaponHitEffect);
				if (!gameMatch.gamestate.comparer.tables.added.Empty()) {
					queryAddHitEffect.Exec(null, gameMatch.gamestate.comparer.tables, gameMatch.gamestate.tables, gameMatch.gamestate.tables,
						(GameState gs, ulong addId, ref CompareComponent add, ulong weaponHitEffectId, ref WeaponHitEffect weaponHitEffect, ulong avatarID, ref Transformation transformation) => {
							AvatarDescription avatarDescription;
							WeaponDescription weaponDescription;
							GetAvatarAndWeaponDescription(avatarID, out avatarDescription, out weaponDescription);
							if (null != avatarDescription) {
								TracerData tracerData = null;
								bool localShooter = gameMatch.localAvatarID == avatarDescription.id;
								// Tracer throttle: a hit proceeds when the shooter's cooldown tick
								// has passed, or when an earlier hit from that shooter was
								// accepted in this same tick. Example: nextTracerTick 105, Time
								// 100, tick 100 from an earlier pellet lets this hit through; at
								// Time 101 hits wait until 105. Hits failing both checks record no
								// handle and create nothing here.
								if (avatarDescription.nextTracerTick <= gameMatch.gamestate.Time || avatarDescription.tick == gameMatch.gamestate.Time) {
									avatarDescription.tick = gameMatch.gamestate.Time;
									if (weaponDescription != null && weaponDescription.weaponLoader != null && weaponDescription.weaponLoader.WeaponShotEffectTransform != null) {
										var tracerPath = weaponDescription.weaponLoader.Description.firstPersonTracer.resourceName;

										var tracerOrigin = weaponDescription.weaponLoader.WeaponShotEffectTransform.position;
										// Without a tracer resource tracerData stays null, and
										// CreateHitEffect draws impact effects only.
										if (!string.IsNullOrEmpty(tracerPath))
											tracerData = new TracerData{
												url = tracerPath,
												avatarDescription = avatarDescription,
												trace = weaponDescription.weaponLoader.Description.trace
											};
										handles.hitEffect.Add(weaponHitEffectId);
										// The handle is already recorded, so while the camera is
										// missing this hit creates nothing.
										var firstPersonCameraWithWeaponCamera = avatarManager.LocalAvatarCameraWithWeaponCamera;
										if (firstPersonCameraWithWeaponCamera) {
											// A local shooter's ray starts at avatarHeight above
											// its position; others start at the muzzle. The tracer
											// always starts at the muzzle (tracerOrigin).
											var origin = localShooter ? Geom.ToUnity(transformation.position) + Vector3.up * firstPersonCameraWithWeaponCamera.avatarHeight : tracerOrigin;
											CreateHitEffect(this, weaponHitEffect, origin, Geom.ToUnity(weaponHitEffect.direction), tracerOrigin, localShooter, tracerData);
										}
									}
								}
							}
						});
				}
				if (!gameMatch.gamestate.comparer.tables.deleted.Empty()) {
					queryDelHitEffect.Exec(null, gameMatch.gamestate.comparer.tables, (GameState gs, ulong delId, ref CompareComponent del) => {
						handles.hitEffect.Delete(delId);
					});
				}
			};
		}

		/// <summary>
		/// Tracer request for CreateHitEffect; avatarDescription receives the updated
		/// nextTracerTick.
		/// </summary>
		public class TracerData {
			public string url;
			public AvatarDescription avatarDescription;
			public bool trace;
		}

		/// <summary>
		/// origin and direction define the client-side ray that finds the struck surface;
		/// effectPosition is where the tracer starts.
		/// </summary>
		public static void CreateHitEffect(EffectManager effectManager, WeaponHitEffect hitEffect, Vector3 origin, Vector3 direction, Vector3 effectPosition, bool isLocalAvatar = false, TracerData tracerData = null) {
			var ray = new Ray(origin, direction);
			// Knife hits search only 0.9 units ahead; every other hit type searches 1000.
			var maxRayLength = hitEffect.hitType == DamageType.Knife ? 0.9f : 1000f;
			RaycastHit hitInfo;

			if (Physics.Raycast(ray, out hitInfo, maxRayLength, 12289)) {
				if (hitEffect.hitType == DamageType.Shot && tracerData != null) {
					var length = hitInfo.point - origin;
					// The hit lies along the ray, so the dot product is positive unless the hit is
					// at origin itself; the check keeps a zero distance out of the division below.
					if (Vector3.Dot(direction, length) > 0) {
						var distance = length.magnitude;
						length = length / distance;
						// Random.value in 0..1 maps to -1..1 times the deviation. Example: speed
						// 400, deviation 50, value 0.75 gives 425.
						var tracerSpeed = TracerManager.instance.tracerSpeed + (Random.value - 0.5f) * 2 * TracerManager.instance.tracerSpeedDeviation;
						// The tracer lives exactly as long as it needs to reach the hit: 50 units
						// at 425 gives about 0.118 s.
						var effectLifeTime = distance / tracerSpeed;

						// The shooter's next tracer waits until this one lands plus tracerDelay.
						tracerData.avatarDescription.nextTracerTick = GameMatch.instance.gamestate.Time + (effectLifeTime + TracerManager.instance.tracerDelay).ToTicks();

						var rotation = Quaternion.LookRotation(length);
						effectManager.particleEmitter.Emit(tracerData.url, effectPosition, rotation.eulerAngles, length * tracerSpeed, effectLifeTime);
						if (tracerData.trace) TraceEmitter.instance.Emit(effectPosition, rotation, tracerSpeed, distance);
					}
				}
				var hitCollider = hitInfo.collider;
				// The shared material's name keys decals, particles and sounds; a collider without
				// one, or with an empty name, gets no surface effect, though the tracer is already
				// emitted.
				var material = hitCollider.sharedMaterial;

				if (null == material) {
					return;
				}

				if (string.IsNullOrEmpty(material.name)) {
					return;
				}

				// On colliders with a TeamEffectCondition whose avatar description is enabled and
				// whose shooter is found, hits from the same team show nothing, and a hit by the
				// local player marks the target as a victim.
				var teamEffectCondition = hitCollider.GetComponent<TeamEffectCondition>();
				if (teamEffectCondition != null) {
					var avatar = default(Common.Game.Avatar);
					if (GameMatch.instance.gamestate.tables.avatar.TryGetCopy(hitEffect.shooter, ref avatar) && teamEffectCondition.avatarDescription != null && teamEffectCondition.avatarDescription.enabled) {
						if (teamEffectCondition.avatarDescription.team == avatar.team) return;
						if (hitEffect.shooter == GameMatch.instance.localAvatarID)
							teamEffectCondition.avatarDescription.isVictim = true;
					}
				}

				// Meat surfaces and knife hits leave no decal.
				if (material.name != "Meat" && hitEffect.hitType != DamageType.Knife) {
					// Decal
					GameMatch.instance.DecalRenderer.AddDecal(hitInfo.point, hitInfo.normal, material.name);
				}

				// Effect
				effectManager.hitEffectPool.Emit(material.name, hitInfo.point, Quaternion.LookRotation(hitInfo.normal));
				// The last argument tells the sound call whether the hit came from a shot.
				AudioManager.PlaySurfaceHitSound(hitInfo.point, material.name, hitEffect.hitType == DamageType.Shot);
			} else if (hitEffect.hitType == DamageType.Shot && tracerData != null) {
				// Miss: the tracer flies EffectLifeTime seconds, so the trace length is
				// EffectLifeTime * speed, e.g. 2 s at 400 gives 800 units; no surface effect
				// follows.
				tracerData.avatarDescription.nextTracerTick = GameMatch.instance.gamestate.Time + (EffectLifeTime + TracerManager.instance.tracerDelay).ToTicks();

				var rotation = Quaternion.LookRotation(direction);
				var tracerSpeed = TracerManager.instance.tracerSpeed + (Random.value - 0.5f) * 2 * TracerManager.instance.tracerSpeedDeviation;
				effectManager.particleEmitter.Emit(tracerData.url, effectPosition, rotation.eulerAngles, direction * tracerSpeed, EffectLifeTime);
				if (tracerData.trace) TraceEmitter.instance.Emit(effectPosition, rotation, tracerSpeed, EffectLifeTime * tracerSpeed);
			}
		}

		/// <summary>
		/// Removes only the handle record for this shot effect id.
		/// </summary>
		public void RemoveWeaponShotEffect(ulong id) {
			handles.shotEffect.Delete(id);
		}

		/// <summary>
		/// Plays shot audio, ejects a shell and shows a muzzle flash at the loader's shot
		/// transform; returns at once when that transform is missing.
		/// </summary>
		public static void CreateWeaponShotEffect(EffectManager effectManager, ulong id, WeaponLoader weaponLoader, bool localEffect = false, float delay = 0) {
			if (weaponLoader.WeaponShotEffectTransform == null) return;

			weaponLoader.ShotAudioEvent.AudioHandle.Play(true);
			// Local shots use the first-person shell resource, others the third-person one.
			var resourceWeaponShotEffect = localEffect ? weaponLoader.Description.firstPersonShell : weaponLoader.Description.thirdPersonShell;
			if (!string.IsNullOrEmpty(resourceWeaponShotEffect.resourceName))
				effectManager.particleEmitter.Emit(resourceWeaponShotEffect.resourceName, weaponLoader.WeaponShellEffectTransform);

			WeaponParticlesShotEffectPool weaponParticlesShotEffectPool;
			var emitterName = weaponLoader.WeaponShotEffectName;
			// The muzzle flash appears only after CreateWeaponParticlesShotEffectPool has finished
			// loading a pool for this emitter name.
			if (!string.IsNullOrEmpty(emitterName) && effectManager.weaponParticlesShotEffectPools.TryGetValue(emitterName, out weaponParticlesShotEffectPool)) {
				// A looping controller cached on the loader is replayed instead of taking another
				// pool item.
				if (weaponLoader.shotEffect) {
					weaponLoader.shotEffect.Play(weaponLoader.Description.shotEffectTime);
				} else {
					var poolItem = weaponParticlesShotEffectPool.Get();

					// The controller receives the pool item and shotEffectTime to manage its
					// lifetime.
					var lifeTimeHandler = poolItem.weaponShotEffectGameObject.AddComponent<WeaponShotEffectPoolItemController>();
					lifeTimeHandler.Init(poolItem, weaponLoader.Description.shotEffectTime);

					poolItem.weaponShotEffectGameObject.transform.parent = weaponLoader.WeaponShotEffectTransform;
				poolItem.weaponShotEffectGameObject.transform.localPosition = Vector3.zero;
				poolItem.weaponShotEffectGameObject.transform.localRotation = Quaternion.identity;
					Utility.SetLayerRecursively(poolItem.weaponShotEffectGameObject, localEffect ? 8 : 0);
					// Caching a looping controller on the loader sends later shots down the replay
					// branch above.
					if (lifeTimeHandler.Loop)
						weaponLoader.shotEffect = lifeTimeHandler;
				}
			}
		}

		/// <summary>
		/// Starts loading a 30-item muzzle-flash pool for effectName unless one exists. The key is
		/// checked again in the callback because two calls can both start loads before either
		/// finishes; a failed load logs and adds nothing, so a later call retries.
		/// </summary>
		public void CreateWeaponParticlesShotEffectPool(string effectName, bool isFirstPerson) {
			if (weaponParticlesShotEffectPools.ContainsKey(effectName)) return;
			ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(effectName, ResourceType.Weapon, ResourceFormat.ParticlesEffect), asset => {
				if (null == asset) {
					var error = "Could not instantiate knife! File: \"" + effectName;
					ClientMonitor.logger.Fatal(LogTag.Game, error);
					Debug.LogError(error);
					return;
				}

				if (weaponParticlesShotEffectPools.ContainsKey(effectName)) return;

				var effect = (GameObject) asset;
				weaponParticlesShotEffectPools.Add(effectName, new WeaponParticlesShotEffectPool(effect, 30, isFirstPerson));
			});
		}

		/// <summary>
		/// Spawns four blood droplets in a cone around direction. tangent (y, -x, 0) is
		/// perpendicular to direction but shrinks toward zero near the z axis (|z| above 0.9), so
		/// (0, -z, x) is used there, e.g. direction (0,0,1) gives (0,-1,0). Each droplet's random
		/// disk offset widens its direction by bloodSpread and its start by initialBloodSpread.
		/// </summary>
		private static void SprayBlood(Vector3 point, Vector3 direction) {
			Vector3 tangent;
			if (1.0f - Mathf.Abs(direction.z) > 0.1f)
				tangent = new Vector3(direction.y, -direction.x, 0);
			else
				tangent = new Vector3(0, -direction.z, direction.x);
			tangent.Normalize();
			var bitangent = Vector3.Cross(tangent, direction);
			for (int i = 0; i < 4; i++) {
				var rnd = Random.insideUnitCircle;
				var sideVector = tangent * rnd.x + bitangent * rnd.y;
				var dir = (direction + sideVector * GameMatch.instance.DecalRenderer.bloodSpread).normalized;
				var pos = point + sideVector * GameMatch.instance.DecalRenderer.initialBloodSpread;
				droplets.Add(new Droplet(pos, dir * GameMatch.instance.DecalRenderer.bloodInitialSpeed));
			}
		}

		/// <summary>
		/// A blood drop carried by gravity frame by frame until it lands.
		/// </summary>
		private struct Droplet {
			private Vector3 position;
			private Vector3 velocity;

			public Droplet(Vector3 position, Vector3 velocity) {
				this.position = position;
				this.velocity = velocity;
			}

			/// <summary>
			/// Velocity gains gravity before the step is computed, then the step is ray-tested
			/// against layer mask 1; a hit leaves a Meat decal and returns true, otherwise the drop
			/// moves and false is returned. A zero-length step skips the ray test, avoiding a
			/// division by zero.
			/// </summary>
			public bool Advance() {
				velocity += Physics.gravity * Time.deltaTime;
				var delta = velocity * Time.deltaTime;
				var dl = delta.magnitude;
				if (dl > 0) {
					var dir = delta / dl;
					RaycastHit hit;
					if (Physics.Raycast(new Ray(position, dir), out hit, dl, 1)) {
						GameMatch.instance.DecalRenderer.AddDecal(hit.point, hit.normal, "Meat");
						return true;
					}
				}
				position += delta;
				return false;
			}
		}

		/// <summary>
		/// Keyed by the same ids as the game-state effect tables; shot and hit handles carry no
		/// data, only presence.
		/// </summary>
		class Handles : TableSet<Handles> {
			public Table<WeaponShotEffectHandle> shotEffect;
			public Table<WeaponHitEffectHandle> hitEffect;
			public Table<ExplosionEffectHandle> explosionEffect;
		}
	}
}
