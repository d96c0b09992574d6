using UnityEngine;
using GameClient.Loaders;
using GameClient.Managers.Game;
using GameClient.Resources;

namespace GameClient
{
	namespace Audio
	{
		/// <summary>
		/// Owns the one AudioListener object and plays the one-shot sounds: UI, steps, surface hits
		/// and grenade explosions. Outside a match the listener is locked on the singletons object;
		/// GameMatchWrapper unlocks it, so cameras can carry it while a match runs.
		/// </summary>
		public class AudioManager
		{
			public static AudioManager Instance;

			public GameObject listenerObj;

			static bool listenerLocked = true;

			// Static level geometry (the default layer) blocks sound.
			const int OcclusionLayerMask = 1;
			const float OpenCutoff = 22000f;
			const float OccludedCutoff = 1500f;

			public AudioManager()
			{
				Instance = this;
				listenerObj = new GameObject("AudioListener");
				listenerObj.AddComponent<AudioListener>();
				ResetAudioListener();
			}

			/// <summary>
			/// Every scene starts with the listener back home and locked; a match unlocks it.
			/// </summary>
			public void SceneWasLoaded(SceneLoader.SceneType sceneType)
			{
				LockAudioListener(true);
			}

			/// <summary>
			/// Moves the listener onto the object (its camera). Ignored while locked.
			/// </summary>
			public static void AttachAudioListener(GameObject obj)
			{
				if (Instance == null || listenerLocked)
					return;

				Transform listener = Instance.listenerObj.transform;
				listener.SetParent(obj.transform, false);
				listener.localPosition = Vector3.zero;
				listener.localRotation = Quaternion.identity;
			}

			/// <summary>
			/// Brings the listener back onto the singletons object, which outlives scenes, so it is
			/// not destroyed with the object it was attached to.
			/// </summary>
			public static void ResetAudioListener()
			{
				if (Instance == null)
					return;

				Transform listener = Instance.listenerObj.transform;
				listener.SetParent(SingletonManager.Instance.transform, false);
				listener.localPosition = Vector3.zero;
				listener.localRotation = Quaternion.identity;
			}

			public static void LockAudioListener(bool locked)
			{
				listenerLocked = locked;
				if (locked)
					ResetAudioListener();
			}

			/// <summary>
			/// True when level geometry lies between the listener and the source; the cutoff is
			/// then the low-pass frequency for a muffled sound.
			/// </summary>
			public static bool CheckRayCast(AudioSource source, out float cutoff)
			{
				cutoff = OpenCutoff;
				if (Instance == null)
					return false;

				if (!UnityEngine.Physics.Linecast(Instance.listenerObj.transform.position, source.transform.position, OcclusionLayerMask))
					return false;

				cutoff = OccludedCutoff;
				return true;
			}

			/// <summary>
			/// Plays a General sound by name, without position, on the UI mixer group.
			/// </summary>
			public static void PlayUISound(string soundName)
			{
				new AudioEvent2D(CreateHandle(soundName, MixerGroupManager.GetGroup(MixerGroupManager.Group.UI))).AudioHandle.Play();
			}

			/// <summary>
			/// The sound has the name of the explosion particle effect.
			/// </summary>
			public static void PlayGrenadeExplosion(Vector3 position)
			{
				AudioEvent3DPos.Create(CreateHandle("explosion_grenade", MixerGroupManager.GetGroup(MixerGroupManager.Group.GrenadeExplosion)), position).AudioHandle.Play();
			}

			/// <summary>
			/// The sound is picked by the physic material name; unknown materials use "Default".
			/// Bullet hits go to the bullet impact group, other hits (knife) to sound effects.
			/// </summary>
			public static void PlaySurfaceHitSound(Vector3 point, string materialName, bool isBullet)
			{
				string soundName;
				if (!EffectManager.HitSoundEffects.TryGetValue(materialName, out soundName))
					soundName = EffectManager.HitSoundEffects["Default"];

				var group = MixerGroupManager.GetGroup(isBullet ? MixerGroupManager.Group.BulletImpact : MixerGroupManager.Group.SoundEffects);
				AudioEvent3DPos.Create(CreateHandle(soundName, group), point).AudioHandle.Play();
			}

			/// <summary>
			/// Each material has a left and a right step sound; materials without step sounds are
			/// silent. The local player's steps play at the listener.
			/// </summary>
			public static void PlayStepSoundEffect(Vector3 position, string materialName, bool isLeftStep, bool isLocal)
			{
				string[] stepSounds;
				if (!EffectManager.StepSoundEffects.TryGetValue(materialName, out stepSounds))
					return;

				string soundName = stepSounds[isLeftStep ? 0 : 1];
				if (isLocal)
				{
					var handle = CreateHandle(soundName, MixerGroupManager.GetFirstPersonGroup(MixerGroupManager.Group.Steps));
					AudioEvent3DListener.Create(handle).AudioHandle.Play();
				}
				else
				{
					var handle = CreateHandle(soundName, MixerGroupManager.GetThirdPersonGroup(MixerGroupManager.Group.Steps));
					AudioEvent3DPos.Create(handle, position).AudioHandle.Play();
				}
			}

			/// <summary>
			/// A new handle per sound, so the same sound can overlap itself; the clip is loaded
			/// once by the clip store.
			/// </summary>
			static AudioHandle CreateHandle(string soundName, UnityEngine.Audio.AudioMixerGroup group)
			{
				return new MultipleAudioHandle(AudioClipStore.Add(soundName, ResourceType.General, 1), group);
			}
		}
	}
}
