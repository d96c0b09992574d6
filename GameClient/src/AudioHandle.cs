/*
 * Plays sounds through sources borrowed from AudioSourcePool in four ways: a single clip that is
 * not replayed until Reset, a new overlapping source per call, a looping source ended by
 * FinishLoop, and a chain of clips started together with per-clip delays. Each Play takes a clip
 * from an AudioClipHandle and a source from the pool. The linked AudioEvent places the source,
 * then clip, mixer group and optional random pitch are set and playback starts. Timed sources go
 * back to the pool through a delayed ReturnToPool, which Reset and the chain fade cancel before
 * returning sources early.
 */
using GameClient.Resources;
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using GameClient.Loaders;
using UnityEngine.Audio;

namespace GameClient
{
	namespace Audio
	{
		/// <summary>
		/// A sound that plays through pooled AudioSourcePoolItems. The AudioEvent it is linked to
		/// places each source (2D, at a position, on an object or at the listener) before it plays.
		/// </summary>
		public abstract class AudioHandle
		{
			/// <summary>
			/// Seconds a source is kept past the end of its clip before it goes back to the pool,
			/// so that a clip slowed down by a lower pitch is not cut off.
			/// </summary>
			public static float ExtraLifetime = 0.5f;

			/// <summary>
			/// Width of the random pitch range around 1; 0.2 gives pitches from 0.9 to 1.1.
			/// </summary>
			public static float PitchDeviation = 0.2f;

			/// <summary>
			/// Set by the AudioEvent constructor.
			/// </summary>
			public AudioEvent AudioEvent;

			/// <summary>
			/// When set, a handle counts as playing only while its sound lasts, so it can be played
			/// again afterwards without a Reset.
			/// </summary>
			protected bool Autoreset = true;

			/// <summary>
			/// Each subclass chooses how this is stored; ChainAudioHandle works it out from time
			/// when Autoreset is on.
			/// </summary>
			public abstract bool IsPlaying { get; protected set; }

			/// <summary>
			/// Returns the source that plays, or null when nothing was started.
			/// </summary>
			public abstract AudioSourcePoolItem Play(bool randomPitch = true);

			/// <summary>
			/// Handles that cannot fade their sources just reset.
			/// </summary>
			public virtual void Fade(float fadeSpeed)
			{
				Reset();
			}

			/// <summary>
			/// Length in seconds used for timing; a loop reports 0.
			/// </summary>
			public abstract float GetTotalDuration();

			public virtual void Reset()
			{
				IsPlaying = false;
			}
		}

		public class ChainAudioHandle : AudioHandle
		{
			/// <summary>
			/// One scheduled clip of the chain: its handle, its start delay in seconds after Play,
			/// and the pooled source playing it, if any.
			/// </summary>
			class ChainItem
			{
				public SingleAudioHandle handle;
				public float delay;
				public float totalLifetime;
				public AudioSourcePoolItem playingItem;
			}
			
			/// <summary>
			/// End of the latest clip in seconds after the chain starts, delays included.
			/// </summary>
			public float totalDuration;
			bool isPlaying;
			/// <summary>
			/// Time.time of the last Play; -1 marks a chain that is not playing, which the getter
			/// reports as not playing.
			/// </summary>
			public float startPlayTime = -1.0f;

			List<ChainItem> chainItems = new List<ChainItem>();

			public override bool IsPlaying
			{
				get
				{
					if (Autoreset)
					{
						if(startPlayTime < 0.0f)
						{
							//Audio has not been played yet
							return false;
						}
						// Example: a chain started at 10 s with totalDuration 3 reports playing
						// for Time.time strictly between 10 and 13, and the result is cached in
						// isPlaying.
						return isPlaying = Time.time > startPlayTime && Time.time < startPlayTime + totalDuration; 
					}
					else
					{
						return isPlaying;
					}
				}
				protected set
				{
					// With Autoreset on, writes are ignored because the getter works out the value
					// from time.
					if (!Autoreset)
					{
						isPlaying = value;
					}
				}
			}

			public override void Fade(float fadeSpeed)
			{
				// The handle is not a MonoBehaviour, so the fade coroutine runs on
				// SingletonManager.Instance.
				SingletonManager.Instance.StartCoroutine(StopWithFade(fadeSpeed));
			}

			IEnumerator StopWithFade(float fadeSpeed)
			{

				// Volumes are saved by index so each source can be restored before it goes back to
				// the pool.
				float[] originalVolume = new float[chainItems.Count];
				for (int i = 0; i < chainItems.Count; i++)
				{
					if (chainItems[i].playingItem != null)
					{
						originalVolume[i] = chainItems[i].playingItem.source.volume;
					}
				}

				while (true)
				{
					bool allFaded = true;

					foreach (ChainItem item in chainItems)
					{
						if (item.playingItem != null)
						{
							// Each frame lowers the volume by deltaTime times fadeSpeed; at
							// fadeSpeed 2 and 60 fps that is about 0.033 per frame, so full volume
							// fades in about half a second.
							item.playingItem.source.volume = Mathf.MoveTowards(item.playingItem.source.volume, 0.0f, Time.deltaTime * fadeSpeed);

							// A source counts as faded at 0.01 or below, so the loop ends without
							// waiting for an exact zero.
							if (item.playingItem.source.volume > 0.01f)
							{
								allFaded = false;
							}
							
						}
					}

					if (allFaded)
					{
						break;
					}
					yield return new WaitForEndOfFrame();
				}

				startPlayTime = -1;

				for (int i = 0; i < chainItems.Count; i++)
				{
					var item = chainItems[i];

					if (item.playingItem != null)
					{

						item.playingItem.source.volume = originalVolume[i];
						// The auto-release timer set by the pool is cancelled first so it cannot
						// return the source a second time after it has been handed out again.
						item.playingItem.CancelInvoke("ReturnToPool");
						item.playingItem.ReturnToPool();
						item.playingItem.source.volume = 1.0f;
						item.playingItem = null;
					}
				}

				IsPlaying = false;
			}

			public override void Reset()
			{
				startPlayTime = -1.0f;
				int count = chainItems.Count;
				for (int i = 0; i < count; i++)
				{
					if (chainItems[i].playingItem != null)
					{
						// Sources are returned now rather than when their timers run out, so each
						// timer is cancelled first.
						chainItems[i].playingItem.CancelInvoke("ReturnToPool");
						chainItems[i].playingItem.ReturnToPool();
						chainItems[i].playingItem = null;
					}
				}
				IsPlaying = false;
			}

			public override AudioSourcePoolItem Play(bool randomPitch = true)
			{
				if (IsPlaying)
				{
					return null;
				}

				IsPlaying = true;
				startPlayTime = Time.time;

				int count = chainItems.Count;
				for (int i = 0; i < count; i++)
				{
					// A chain item whose clip handle has no clip loaded yet is skipped without a
					// message.
					AudioClip clip = chainItems[i].handle.Clip.GetRandom();
					if (clip == null)
					{
						continue;
					}
					// Every item's source is kept for the whole chain plus ExtraLifetime, not just
					// for its own clip.
					AudioSourcePoolItem item = AudioSourcePool.GetAudio3DSource(totalDuration + AudioHandle.ExtraLifetime);
					chainItems[i].playingItem = item;
					AudioEvent.ProcessSoundSource(item);
					item.source.clip = clip;
					item.gameObject.name = clip.name;
					item.source.outputAudioMixerGroup = chainItems[i].handle.MixerGroup;
					if (randomPitch)
					{
						item.source.pitch = 1.0f - PitchDeviation / 2.0f + UnityEngine.Random.value * PitchDeviation;
					}
					else
					{
						item.source.pitch = 1.0f;
					}
					// All sources start in this call, and PlayDelayed holds back each one by its
					// own delay.
					item.source.PlayDelayed(chainItems[i].delay);
				}

				// Returns null even when sources were started; the chain is controlled through
				// this handle.
				return null;
			}

			public void AddClip(SingleAudioHandle handle, float delay)
			{
				ChainItem newItem = new ChainItem()
				{
					handle = handle,
					delay = delay
				};

				if (newItem.handle.Clip != null)
				{
					// Clip.Duration is read now, so it counts only clips loaded by this moment.
					// Example: totalDuration 2 and a 1.5 s clip at delay 1 give max(2, 2.5) = 2.5.
					totalDuration = Mathf.Max(totalDuration, newItem.handle.Clip.Duration + delay);
					newItem.totalLifetime = newItem.handle.Clip.Duration + delay;
					chainItems.Add(newItem);
				}
				else
				{
					ClientMonitor.logger.Error(Common.Debug.LogTag.Client, "newItem.handle.Clip == null");
				}
			}

			public void AppendClip(SingleAudioHandle handle, float delay)
			{
				ChainItem newItem = new ChainItem()
				{
					handle = handle,
					delay = Mathf.Max(0.0f, totalDuration + delay)
				};

				if (newItem.handle.Clip != null)
				{
					totalDuration = newItem.handle.Clip.Duration + newItem.delay;
					newItem.totalLifetime = totalDuration;
					chainItems.Add(newItem);
				}
				else
				{
					ClientMonitor.logger.Error(Common.Debug.LogTag.Client, "newItem.handle.Clip == null");
				}
			}

			public override float GetTotalDuration()
			{
				return totalDuration;
			}
		}

		public class LoopAudioHandle : AudioHandle
		{
			AudioSourcePoolItem loopedSound;

			public AudioClipHandle Clip { get; set; }
			public AudioMixerGroup MixerGroup { get; set; }

			public override bool IsPlaying { get; protected set; }

			public LoopAudioHandle(AudioClipHandle clip, AudioMixerGroup mixerGroup = null)
			{
				Clip = clip;
				MixerGroup = mixerGroup;
			}

			public override AudioSourcePoolItem Play(bool randomPitch = true)
			{
				// While the loop plays, further calls return the same source without restarting
				// it.
				if (!IsPlaying)
				{
					AudioClip clip = Clip.GetRandom();

					if (clip != null)
					{
						// A lifetime of 0 schedules no auto-release, so the source stays out of
						// the pool until FinishLoop or Reset.
						loopedSound = AudioSourcePool.GetAudio3DSource(0f);

						AudioEvent.ProcessSoundSource(loopedSound);
						loopedSound.gameObject.name = clip.name;
						loopedSound.source.clip = clip;
						loopedSound.source.loop = true;
						if (randomPitch)
						{
							loopedSound.source.pitch = 1.0f - AudioHandle.PitchDeviation / 2.0f + UnityEngine.Random.value * AudioHandle.PitchDeviation;
						}
						else
						{
							loopedSound.source.pitch = 1.0f;
						}
						loopedSound.source.outputAudioMixerGroup = MixerGroup;
						loopedSound.source.Play();
						IsPlaying = true;
					}
					else
					{
						return null;
					}
				}

				return loopedSound;
			}

			public void FinishLoop()
			{
				IsPlaying = false;
				if (loopedSound == null)
				{
					return;
				}
				loopedSound.source.loop = false;
				// With looping off, the current pass plays to its end. Example: a 4 s clip at
				// playback time 1.5 is returned after 2.5 + 0.5 = 3 s. ReturnToPool is named as a
				// string, so renaming that method breaks this call.
				loopedSound.Invoke("ReturnToPool", loopedSound.source.clip.length - loopedSound.source.time + AudioHandle.ExtraLifetime);
				loopedSound = null;
			}

			public override float GetTotalDuration()
			{
				return 0.0f;
			}

			public override void Reset()
			{
				IsPlaying = false;
				if (loopedSound != null)
				{
					// Unlike FinishLoop, the sound is cut at once and the source is returned
					// without delay.
					loopedSound.source.Stop();
					loopedSound.source.loop = false;
					loopedSound.ReturnToPool();
					loopedSound = null;
				}
			}
		}

		public class MultipleAudioHandle : AudioHandle
		{
			AudioSourcePoolItem currentSrc;

			public AudioClipHandle Clip { get; set; }
			public AudioMixerGroup MixerGroup { get; set; }

			public override bool IsPlaying { get; protected set; }

			public MultipleAudioHandle(AudioClipHandle clip, AudioMixerGroup mixerGroup = null)
			{
				Clip = clip;
				MixerGroup = mixerGroup;
			}
			/// <summary>
			/// Each call takes a fresh source, so sounds from earlier calls keep playing and return
			/// to the pool on their own timers; currentSrc tracks only the latest one.
			/// </summary>
			public override AudioSourcePoolItem Play(bool randomPitch = true)
			{
				AudioClip clip = Clip.GetRandom();

				if (clip != null)
				{
					currentSrc = AudioSourcePool.GetAudio3DSource(clip.length + AudioHandle.ExtraLifetime);

					AudioEvent.ProcessSoundSource(currentSrc);
					currentSrc.gameObject.name = clip.name;
					currentSrc.source.clip = clip;
					currentSrc.source.outputAudioMixerGroup = MixerGroup;
					if (randomPitch)
					{
						currentSrc.source.pitch = 1.0f - AudioHandle.PitchDeviation / 2.0f + UnityEngine.Random.value * AudioHandle.PitchDeviation;
					}
					else
					{
						currentSrc.source.pitch = 1.0f;
					}
					currentSrc.source.Play();
					IsPlaying = true;
				}
				else
				{
					return null;
				}

				return currentSrc;
			}

			public override float GetTotalDuration()
			{
				return Clip.Duration;
			}

			/// <summary>
			/// Only clears the flag; sources already started keep playing until their timers return
			/// them.
			/// </summary>
			public override void Reset()
			{
				IsPlaying = false;
			}
		}

		public class SingleAudioHandle : AudioHandle
		{
			AudioSourcePoolItem currentSrc;

			public AudioClipHandle Clip { get; set; }
			public AudioMixerGroup MixerGroup { get; set; }
			
			public override bool IsPlaying { get; protected set; }

			public SingleAudioHandle(AudioClipHandle clip, AudioMixerGroup mixerGroup = null)
			{
				Clip = clip;
				MixerGroup = mixerGroup;
			}

			public override AudioSourcePoolItem Play(bool randomPitch = true)
			{
				// IsPlaying is cleared only by Reset, so until then later calls return the source
				// from the earlier call without playing again.
				if (!IsPlaying)
				{
					AudioClip clip = Clip.GetRandom();
				
					if (clip != null)
					{
						currentSrc = AudioSourcePool.GetAudio3DSource(clip.length + AudioHandle.ExtraLifetime);

						AudioEvent.ProcessSoundSource(currentSrc);
						currentSrc.gameObject.name = clip.name;
						currentSrc.source.clip = clip;
						currentSrc.source.outputAudioMixerGroup = MixerGroup;
						if (randomPitch)
						{
							currentSrc.source.pitch = 1.0f - AudioHandle.PitchDeviation / 2.0f + UnityEngine.Random.value * AudioHandle.PitchDeviation;
						}
						else
						{
							currentSrc.source.pitch = 1.0f;
						}
						currentSrc.source.Play();
						IsPlaying = true;
					}
					else
					{
						return null;
					}
				}

				return currentSrc;
			}

			public override float GetTotalDuration()
			{
				return Clip.Duration;
			}

			public override void Reset()
			{
				IsPlaying = false;
			}
		}

	}
}
