/*
 * Loads the clip variations of one sound and hands out a random one on request. Load sends one
 * request per variation. Depending on AudioClipStore.LoadFromLocalResources, each request is
 * served at once from Unity Resources or later through a ResourceLoader callback. Every clip that
 * arrives is appended to clips and raises Duration to the longest length seen. LoadAsync starts
 * Load and then polls each frame until clips holds totalVariationsCount entries. The callbacks
 * share pendingRequests with Load, so a new Load is skipped while requests are still out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameClient.Loaders;
using GameClient.Resources;
using Common.Debug;
using GameClient.UI;
using UnityEngine;

namespace GameClient
{
	namespace Audio
	{
		public class AudioClipHandle
		{
			/// <summary>
			/// A non-negative index is added as a suffix before the path is built, so name "shot"
			/// with index 2 becomes "shot_2"; an index of -1 keeps the bare name.
			/// </summary>
			static public string GetFullName(string name, ResourceType type, int index)
			{
				return ResourceUtility.GetPathForResource(index >= 0 ? (name + "_" + index) : name, type, ResourceFormat.Sound);
			}

			public string name;
			public ResourceType type;
			public int totalVariationsCount;		//How many random variations should be loaded
			/// <summary>
			/// Length in seconds of the longest clip loaded so far; it stays 0 until a clip
			/// arrives.
			/// </summary>
			public float Duration;
			
			/// <summary>
			/// Set as soon as any one clip is added, so on its own it does not mean every variation
			/// is present.
			/// </summary>
			public bool IsLoaded;

			int pendingRequests;

			public List<AudioClip> clips = new List<AudioClip>();

			public AudioClipHandle(string name, ResourceType type, int totalVariationsCountCount)
			{
				this.name = name;
				this.type = type;
				totalVariationsCount = totalVariationsCountCount;
			}

			public AudioClip GetRandom()
			{
				if (clips.Count == 0)
				{
					ClientMonitor.logger.Trace(LogTag.Client, "AudiClipHandle contains no clips: " + name);
					return null;
				}

				if(totalVariationsCount == 1)
				{
					return clips[0];
				}

				// The int overload of Range excludes the upper bound, so with 3 clips the index is
				// 0, 1 or 2.
				int randomIndex = UnityEngine.Random.Range(0, clips.Count);
				return clips[randomIndex];
			}

			public void Load()
			{
				if(string.IsNullOrEmpty(name))
				{
					return;
				}
				// A handle that already holds all its variations, or is still waiting on loader
				// callbacks, is left as it is, which lets AudioClipStore.Reload call Load on every
				// handle.
				if (clips.Count == totalVariationsCount || pendingRequests > 0)
				{
					return;
				}

				// A single variation is loaded by its bare name (index -1); several are loaded as
				// name_0 up to name_(count-1).
				if (totalVariationsCount == 1)
				{
					LoadClip(name, -1);
				}
				else
				{
					for (int i = 0; i < totalVariationsCount; i++)
					{
						LoadClip(name, i);
					}
				}
			}
			
			public IEnumerator LoadAsync(Action onDone)
			{
				// Without a callback the coroutine ends at once and Load is not called.
				if(onDone == null)
				{
					yield break;
				}

				Load();
				while (true)
				{
					if (clips.Count == totalVariationsCount)
					{
						ClientMonitor.logger.Trace(LogTag.Client, $"Clip loaded async '{name}': {clips.Count} of {totalVariationsCount}");
						IsLoaded = true;
						onDone();
						yield break;
					}
					ClientMonitor.logger.Trace(LogTag.Client, $"... keep on loading Clip '{name}': {clips.Count} of {totalVariationsCount} clips");
					yield return new WaitForEndOfFrame();
				}
				
			}

			void LoadClip(string clipName, int index)
			{
				
				if (AudioClipStore.LoadFromLocalResources)
				{
					// The local path is content/type/format/name, with the same _index suffix that
					// GetFullName adds.
					string localFilePath = "content/" + ResourceUtility.ResourceTypeToString(type) + "/" + ResourceUtility.ResourceFormatToString(ResourceFormat.Sound) + "/" + clipName;

					if (index >= 0)
					{
						localFilePath = localFilePath + "_" + index;
					}

					AudioClip clip = UnityEngine.Resources.Load<AudioClip>(localFilePath);

					if (clip != null)
					{
						ClientMonitor.logger.Trace(LogTag.Client, $"Adding sound from local Resources '{localFilePath}'...");

						clip.LoadAudioData();
						Duration = Mathf.Max(Duration, clip.length);
						clips.Add(clip);
						IsLoaded = true;

					}
					else
					{
						String message = "Could not load audio Clip from local Resources! File: " + localFilePath;

						ClientMonitor.logger.Error(LogTag.Client, message);
					}
				}
				else
				{
					string fullName = GetFullName(clipName, type, index);
					ClientMonitor.logger.Trace(LogTag.Client, $"Adding sound from url '{fullName}'...");
					// The counter goes up before the request starts and goes down in the callback
					// on success or failure, so Load can see requests in flight.
					pendingRequests++;
					ResourceLoader.LoadAsync(fullName, (asset) =>
					{
						pendingRequests--;
						AudioClip clip = asset as AudioClip;
					if (clip != null)
						{
							ClientMonitor.logger.Trace(LogTag.Client,$"...added sound from url '{clipName}'.");
							Duration = Mathf.Max(Duration, clip.length);
							IsLoaded = true;
							clips.Add(clip);
						}
						else
						{
							string message = "Could not load audio Clip! File: " + clipName + ". Use Asset Exporter for building valid AssetBundle!";

							ClientMonitor.logger.Error(LogTag.Client, message);
						}
					});

				}

			}
		}
	}
}
