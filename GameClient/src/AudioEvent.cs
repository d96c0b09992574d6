/*
 * Sets how a pooled audio source is placed and filtered before a handle plays it: flat 2D, at a
 * world position, attached to a GameObject, or at the listener. Each event links itself to its
 * handle in the base constructor, and the handle calls ProcessSoundSource on the sources it takes
 * from the pool. The positioned and attached variants finish through AudioEvent3D, which makes the
 * source fully spatial and sets its low-pass filter.
 */
using UnityEngine;

namespace GameClient {
	namespace Audio {
		public abstract class AudioEvent {
			public AudioHandle AudioHandle;

			protected AudioEvent(AudioHandle handle) {
				this.AudioHandle = handle;
				// Creating a second event for the same handle replaces the first one as the event
				// that handle uses.
				this.AudioHandle.AudioEvent = this;
			}

			public abstract void ProcessSoundSource(AudioSourcePoolItem source);
		}

		public class AudioEvent2D : AudioEvent {

			public AudioEvent2D(AudioHandle handle) : base(handle) {
			}

			public override void ProcessSoundSource(AudioSourcePoolItem source) {
				source.source.spatialBlend = 0f;
				source.gameObject.transform.SetParent(SingletonManager.Instance.transform, false);
			}

		}

		public class AudioEvent3DPos : AudioEvent3D {
			private Vector3 position;
			public static AudioEvent3DPos Create(AudioHandle handle, Vector3 pos) {
				return new AudioEvent3DPos(handle, pos);
			}

			public AudioEvent3DPos(AudioHandle handle, Vector3 pos) : base(handle) {
				position = pos;
			}

			public override void ProcessSoundSource(AudioSourcePoolItem source) {
				source.gameObject.transform.position = position;
				base.ProcessSoundSource(source);
			}
		}

		public class AudioEvent3DParent : AudioEvent3D {
			private GameObject parent;
			public static AudioEvent3DParent Create(AudioHandle handle, GameObject parentObj) {
				return new AudioEvent3DParent(handle, parentObj);
			}

			public AudioEvent3DParent(AudioHandle handle, GameObject parentObj) : base(handle) {
				parent = parentObj;
			}

			public override void ProcessSoundSource(AudioSourcePoolItem source) {
				// The source is attached at the parent's origin so it moves with that object until
				// the pool reparents it on release.
				source.gameObject.transform.SetParent(parent.transform, false);
				source.gameObject.transform.localPosition = Vector3.zero;
				base.ProcessSoundSource(source);
			}
		}

		public class AudioEvent3DListener : AudioEvent {
			public static AudioEvent3DListener Create(AudioHandle handle) {
				return new AudioEvent3DListener(handle);
			}

			public AudioEvent3DListener(AudioHandle handle) : base(handle) {
			}

			public override void ProcessSoundSource(AudioSourcePoolItem source) {
				// Placed on the listener, the sound stays flat and gets no low-pass filtering.
				GameObject parent = AudioManager.Instance.listenerObj;
				source.gameObject.transform.SetParent(parent.transform, false);
				source.gameObject.transform.localPosition = Vector3.zero;
				source.source.spatialBlend = 0f;
				source.lowPass.enabled = false;
			}
		}

		public class AudioEvent3D : AudioEvent {

			public AudioEvent3D(AudioHandle handle) : base(handle) {
			}

			public override void ProcessSoundSource(AudioSourcePoolItem source) {
				source.source.spatialBlend = 1f;
				float fc;
				// The low-pass filter is on exactly when AudioManager.CheckRayCast returns true
				// for this source.
				source.lowPass.enabled = AudioManager.CheckRayCast(source.source, out fc);
			}
		}
	}

}
