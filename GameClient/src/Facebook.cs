/*
 * Registers itself with SingletonManager when constructed. When Initialize runs, it starts the
 * Facebook SDK if needed and activates the app once initialization completes. It adds 0.01 to the
 * main canvas progress in both cases.
 */
using Common.Debug;
using GameClient.UI;
using UnityEngine;

namespace GameClient
{
	class Facebook : IInitializator
	{
		public Facebook()
		{
			SingletonManager.AddInitializator(this);
		}

		public void Initialize()
		{
			ClientMonitor.logger.Add(LogLevel.Ok, LogTag.Analytics, "Check Facebook initialization!");
			if (!global::Facebook.Unity.FB.IsInitialized)
			{
				ClientMonitor.logger.Add(LogLevel.Ok, LogTag.Analytics, "Start Facebook initialization!");
				global::Facebook.Unity.FB.Init(() =>
				{
					ClientMonitor.logger.Add(LogLevel.Ok, LogTag.Analytics, "Facebook init complete! Activate App!");
					global::Facebook.Unity.FB.ActivateApp();
				});
			}
			else
			{
				ClientMonitor.logger.Add(LogLevel.Ok, LogTag.Analytics, "Facebook already initialized!");
			}
			MainCanvas.AddProgress(0.01f);
		}
	}
}
