/*
 * Plays one music track at a time on an AudioSource added to SingletonManager's GameObject, fading
 * it out before stopping or switching. PlayTrack moves the state from Idle to Playing, and Stop
 * moves it from Playing to Stopping. Update runs through the updater registration and fades the
 * track out in Stopping. It then either removes the source and goes Idle, or starts the scheduled
 * track.
 */
using UnityEngine;
using GameClient.Resources;
using Common.Debug;

namespace GameClient
{
	namespace Audio
	{
		public class MusicBox : IUpdater
		{
			enum State
			{
				Idle,
				Playing,
				Stopping
			}

			static MusicBox instance;

			AudioSource audioSource;
			State state;
			string scheduledTrack;

			public MusicBox()
			{
				instance = this;
				SingletonManager.AddUpdater(this);
			}


			public void Update()
			{
				if (state == State.Stopping)
				{
					// Volume falls by 0.5 per second, so a track at full volume reaches the 0.01
					// threshold in about 2 s.
					audioSource.volume = Mathf.MoveTowards(audioSource.volume, 0.0f, Time.deltaTime * 0.5f);
					if (audioSource.volume <= 0.01f)
					{
						if (scheduledTrack == null)
						{
							Object.Destroy(audioSource);
							state = State.Idle;
						}
						else
						{
							audioSource.volume = 1.0f;
							audioSource.Stop();
							StartTrack(scheduledTrack);
							scheduledTrack = null;
						}
					}
				}
			}

			public static void PlayTrack(string trackName)
			{
				if (instance.state == State.Idle)
				{
					instance.CreateAudioSource();
					instance.StartTrack(trackName);
				}
				else
				{
					// Outside Idle the name is only stored; Update starts it once a fade in
					// Stopping reaches silence.
					instance.scheduledTrack = trackName;
				}
			}

			public static void Stop()
			{
				instance.scheduledTrack = null;
				if (instance.state == State.Playing)
				{
					instance.state = State.Stopping;
				}
			}

			void CreateAudioSource()
			{
				audioSource = SingletonManager.Instance.gameObject.AddComponent<AudioSource>();
				audioSource.outputAudioMixerGroup = MixerGroupManager.GetGroup(MixerGroupManager.Group.Music);
				audioSource.spatialBlend = 0.0f;
				audioSource.playOnAwake = false;
			}

			void StartTrack(string name)
			{
				// Index -1 loads the bare track name with no variation suffix.
				AudioClip clip = UnityEngine.Resources.Load<AudioClip>(AudioClipHandle.GetFullName(name, ResourceType.General, -1));
				if (clip == null)
				{
					ClientMonitor.logger.Error(LogTag.Client, "Could not load track: " + name);
				}
				else
				{
					clip.LoadAudioData();
					audioSource.clip = clip;
					audioSource.Play();
					state = State.Playing;
				}
			}

		}

	}
}
