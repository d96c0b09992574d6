/*
 * Keeps a stack of reusable GameObjects, cloned from a prefab loaded from Resources, each with an
 * AudioSource and a low-pass filter. Initialize prefills 128 of them. GetAudio3DSource pops one,
 * or clones a new one when the stack is empty, resets it to stopped, non-looping and fully 3D, and
 * can schedule its return. ReleaseAudioSource pushes an item back under SingletonManager's
 * transform. The constructor sets Instance, and all static calls go through it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using GameClient.UI;

namespace GameClient
{
	namespace Audio
	{
		public class AudioSourcePoolItem : MonoBehaviour
		{
			new public AudioLowPassFilter lowPass;
			new public AudioSource source;
			public AudioSourcePool pool;

			void Awake()
			{
				// Awake runs inside AddComponent on an active object, so source and lowPass are
				// set before the pool writes to them; the prefab must carry both components.
				source = this.gameObject.GetComponent<AudioSource>();
				source.spatialBlend = 1.0f;
				lowPass = this.gameObject.GetComponent<AudioLowPassFilter>();
				lowPass.enabled = false;
			}

			/// <summary>
			/// Called by name through Invoke and CancelInvoke, so the method must keep the name
			/// ReturnToPool; pitch is reset here because handles randomize it.
			/// </summary>
			public void ReturnToPool()
			{
				source.Stop();
				source.pitch = 1.0f;
				AudioSourcePool.ReleaseAudioSource(this);
			}
		}

		public class AudioSourcePool : IInitializator
		{
			public static AudioSourcePool Instance;

			const int POOL_INIT_SIZE = 128;
			public GameObject prefab3D;
			public GameObject prefab2D;

			/// <summary>
			/// Used as a stack: the item released most recently is handed out first.
			/// </summary>
			LinkedList<AudioSourcePoolItem> pool = new LinkedList<AudioSourcePoolItem>();

			public AudioSourcePool()
			{
				Instance = this;
				SingletonManager.AddInitializator(this);
			}

			public void Initialize()
			{
				LoadPrefab();

				for (int i = 0; i < POOL_INIT_SIZE; ++i)
				{
					GameObject obj = UnityEngine.Object.Instantiate(Instance.prefab3D);
					AudioSourcePoolItem item = obj.AddComponent<AudioSourcePoolItem>();
					obj.transform.SetParent(SingletonManager.Instance.transform, false);
					obj.transform.position = Vector3.zero;
					item.pool = Instance;
					item.source.playOnAwake = false;
					item.source.spatialBlend = 1.0f;
					item.source.loop = false;
					item.source.Stop();
					Instance.pool.AddFirst(item);
				}
				MainCanvas.AddProgress(0.01f);
			}

			public static AudioSourcePoolItem GetAudio3DSource(float autoReleaseAfter)
			{
				AudioSourcePoolItem item;
				if (Instance.pool.Count == 0)
				{
					GameObject obj = UnityEngine.Object.Instantiate(Instance.prefab3D);
					item = obj.AddComponent<AudioSourcePoolItem>();
					obj.transform.SetParent(SingletonManager.Instance.transform, false);
					obj.transform.position = Vector3.zero;
				}
				else
				{
					item = Instance.pool.First.Value;
					Instance.pool.RemoveFirst();
				}
				item.pool = Instance;
				item.source.playOnAwake = false;
				item.source.spatialBlend = 1.0f;
				item.source.loop = false;
				item.source.Stop();

				// With 0 or less no return is scheduled and the caller must release the source
				// itself, as the looping handle does.
				if (autoReleaseAfter > 0.0f)
				{
					item.Invoke("ReturnToPool", autoReleaseAfter);
				}
				return item;
			}

			public static void ReleaseAudioSource(AudioSourcePoolItem item)
			{
				item.gameObject.transform.SetParent(SingletonManager.Instance.transform, false);
				item.gameObject.transform.position = Vector3.zero;
				item.source.Stop();
				Instance.pool.AddFirst(item);
			}

			public void LoadPrefab()
			{
				if (Instance.prefab3D == null)
				{
					Instance.prefab3D = UnityEngine.Resources.Load<GameObject>("Prefabs/Sound/AudioSource3D");
				}

				if (Instance.prefab2D == null)
				{
					Instance.prefab2D = UnityEngine.Resources.Load<GameObject>("Prefabs/Sound/AudioSource2D");
				}
			}
		}
	}
}
