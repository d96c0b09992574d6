/*
 * Keeps one shared AudioClipHandle per sound name and resource type, creating and loading it on
 * first request. Every static member goes through Instance, which the constructor sets, so a store
 * must be constructed before any call.
 */
using GameClient.Resources;
using System;
using System.Collections.Generic;
using Common.Debug;

namespace GameClient
{
	namespace Audio
	{
		public class AudioClipStore
		{
			public static AudioClipStore Instance;

			public static bool LoadFromLocalResources = true;

			readonly Dictionary<string, AudioClipHandle> clipHandles = new Dictionary<string, AudioClipHandle>();

			public AudioClipStore()
			{
				Instance = this;
			}

			
			/// <summary>
			/// The key ignores variationsCount, so a repeat Add for the same name and type returns
			/// the existing handle and does not apply its variationsCount or defferLoad.
			/// </summary>
			public static AudioClipHandle Add(string name, ResourceType type, int variationsCount = 1, bool defferLoad = false)
			{
				AudioClipHandle oldClipHandle;
				string fullName = AudioClipHandle.GetFullName(name, type, -1);
				if(Instance.clipHandles.TryGetValue(fullName, out oldClipHandle))
				{
					return oldClipHandle;
				}

				AudioClipHandle newClipHandle = new AudioClipHandle(name, type, variationsCount);
				Instance.clipHandles.Add(fullName, newClipHandle);

				if(!defferLoad)
				{
					newClipHandle.Load();
				}

				return newClipHandle;
			}

			/// <summary>
			/// Looks up by the same full name that Add uses as key; an unknown name is logged and
			/// then thrown as an Exception.
			/// </summary>
			public static AudioClipHandle Get(string fullName)
			{
				if (Instance.clipHandles.ContainsKey(fullName))
				{
					return Instance.clipHandles[fullName];
				}
				else
				{
					string msg = "AudioClipStore: Can't find Clip:" + fullName;
					ClientMonitor.logger.Error(LogTag.Client, msg);
					throw new Exception("AudioClipStore: Can't find Clip:" + fullName);
				}
			}

			public static void Reload()
			{
				foreach (KeyValuePair<string, AudioClipHandle> value in Instance.clipHandles)
				{
					value.Value.Load();
				}
			}
			
		}
	}
}
