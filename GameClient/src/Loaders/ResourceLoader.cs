/*
 * Singleton service that registers itself with SingletonManager as an initializer and an updater.
 * Initialize caches every sprite under Resources/Sprites/UI/HUD/HUD by name for GetHUDSprite.
 * LoadAsync starts a Unity asynchronous load and queues its request, and Update fires each
 * callback with the asset once its request is done.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GameClient.UI;

namespace GameClient.Loaders
{
	class ResourceLoader : IInitializator, IUpdater
	{
		static ResourceLoader instance;

		Dictionary<string, Sprite> hudSprites;

		class ResourceLoadCallBack
		{
			public ResourceRequest request;
			public Action<UnityEngine.Object> callback;
		}

		List<ResourceLoadCallBack> resourceRequests = new List<ResourceLoadCallBack>();

		public ResourceLoader()
		{
			instance = this;
			SingletonManager.AddInitializator(this);
			SingletonManager.AddUpdater(this);
		}

		public static Sprite GetHUDSprite(string name)
		{
			Sprite sprite;
			// An unknown name yields null rather than an exception; the dictionary exists only
			// after Initialize has run.
			instance.hudSprites.TryGetValue(name, out sprite);
			return sprite;
		}

		#region IInitializator implementation
		public void Initialize()
		{
			hudSprites = new Dictionary<string, Sprite>();
			var sprites = UnityEngine.Resources.LoadAll<Sprite>("Sprites/UI/HUD/HUD");
			foreach (var sprite in sprites)
			{
				// Dictionary.Add throws if two sprites share a name.
				hudSprites.Add(sprite.name, sprite);
			}

			MainCanvas.AddProgress(0.15f);
		}
		#endregion

		public static void LoadAsync(string path, Action<UnityEngine.Object> callback)
		{
			ResourceRequest r = UnityEngine.Resources.LoadAsync(path);
			if (r == null)
			{
				ClientMonitor.logger.Error(Common.Debug.LogTag.Client, "failed to load resource " + path);
				return;
			}
			instance.resourceRequests.Add(new ResourceLoadCallBack { request = r, callback = callback });
		}

		#region IUpdater Implementation
		public void Update()
		{
			// One pass removes every finished request after invoking its callback, and a null
			// callback is allowed. Unfinished requests stay queued for the next Update.
			resourceRequests.RemoveAll((r) => {
				if (r.request.isDone)
				{
					if (r.callback != null)
						r.callback(r.request.asset);
					return true;
				}
				return false;
			} );
		}
		#endregion
	}
}
