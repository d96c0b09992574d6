/*
 * Singleton that switches Unity scenes in two phases. LoadScene records the target name and type
 * and queues the loader as a late initializer. LateInitialize then sends an analytics start event,
 * resets audio, shows the loading screen for the main menu, reads the physics bytes for game
 * scenes, calls SceneManager.LoadScene and raises Load. OnSceneLoaded clears Load, notifies
 * whichever scene listeners exist, and reports the elapsed load time.
 */
using System;
using UnityEngine;
using System.Collections;
using UnityEngine.SceneManagement;

using GameClient.Analytics;
using GameClient.Audio;
using GameClient.Managers;
using GameClient.Managers.Game;
using GameClient.UI;
using GameClient.UI.MainMenu;
using GameClient.Map;

namespace GameClient.Loaders
{
	public sealed class SceneLoader : IInitializator, IDestructor, ILateInitializator
	{
		static SceneLoader instance;

		/// <summary>
		/// Set only when a Game scene loads, so it keeps its previous bytes across a main-menu
		/// load.
		/// </summary>
		public static byte[] ScenePhysics { get; set; }

		bool isFirstStart;

		public enum SceneType
		{
			None,
			MainMenu,
			Game
		};

		SceneType sceneType;
		public static SceneType CurrentSceneType { get { return instance.sceneType; } }
		string sceneName;
		public static string CurrentSceneName { get { return instance.sceneName; } }

		DateTime loadStartTime;

		bool load;
		/// <summary>
		/// False while no instance exists, so it can be read before construction or after Destroy.
		/// </summary>
		public static bool Load
		{
			get
			{
				return instance != null && instance.load;
			}
		}

		public SceneLoader()
		{
			instance = this;
			isFirstStart = true;

			SingletonManager.AddInitializator(this);
			SingletonManager.AddDestructor(this);
		}

		public void Initialize()
		{
			// The first main menu is loaded by LoginManager.FinalizeLogin, once the lobby's tables
			// have arrived: MainMenuApplication.Awake reads them only once. Later scene changes go
			// through LoadScene.
			if (CurrentSceneType == SceneType.None)
			{
				// Adds 0.4 to the loading progress only while no scene has been chosen yet.
				MainCanvas.AddProgress(0.4f);
			}
		}

		/// <summary>
		/// Clears the static instance only if it is still this object, so destroying an older
		/// loader does not detach a newer one.
		/// </summary>
		public void Destroy()
		{
			if (instance != this)
				return;

			instance = null;
		}

		public void LateInitialize()
		{
			// Reads the sceneName and sceneType that LoadScene stored, so this must only run after
			// LoadScene has queued it.
			ClientAnalytics.instance.SendEvent(new GameEvent("sceneLoadStart").AddParam("scene", sceneName));

			if (AudioManager.Instance != null)
				AudioManager.ResetAudioListener();

			if ((bool)LoadingScreenAdvicesLoader.Instance)
				LoadingScreenAdvicesLoader.Instance.SwitchText();

			switch (sceneType)
			{
				case SceneType.MainMenu:
					MainCanvas.ShowLoadingScreen(LocalizationManager.instance.GetLocalizedValue("MainMenuLoading"), true);
					break;
				case SceneType.Game:
					break;
			}

			instance.loadStartTime = DateTime.Now;
			if (sceneType == SceneType.Game)
				ScenePhysics = (UnityEngine.Resources.Load("content/scenes/" + sceneName + "/" + sceneName + ".bepu") as TextAsset).bytes;

			// SceneManager.LoadScene finishes on a later frame, so Load stays true until
			// OnSceneLoaded clears it.
			SceneManager.LoadScene(sceneName);

			load = true;
		}

		public static void LoadScene(string sceneName, SceneType sceneType)
		{
			if (instance == null)
				throw new Exception("Scene Manager not initialized!");

			instance.sceneName = sceneName;
			instance.sceneType = sceneType;
			// Defers the actual load: SingletonManager later calls LateInitialize on this
			// instance.
			SingletonManager.AddLateInitializator(instance);
		}

		/// <summary>
		/// Polls at the end of each frame until the lobby client exists and has a profile, then
		/// sends one match-info request.
		/// </summary>
		IEnumerator RequestCurrentMatchInfo()
		{
			while (!GameClient.Network.LobbyNet.instance.LobbyClientCreated || GameClient.Network.LobbyNet.instance.CurrentProfile == null)
				yield return new WaitForEndOfFrame();

			GameClient.Network.LobbyNet.instance.SendCurrentMatchInfoRequest();
		}

		public static void OnSceneLoaded()
		{
			instance.load = false;
			switch (instance.sceneType)
			{
				case SceneType.MainMenu:
					// Started on SingletonManager.Instance because this class is not a
					// MonoBehaviour and cannot run coroutines itself.
					SingletonManager.Instance.StartCoroutine(instance.RequestCurrentMatchInfo());
					ClientMonitor.logger.Log(Common.Debug.LogTag.Scene, "started loading main menu ...");
					if (instance.isFirstStart)
						instance.isFirstStart = false;
					break;

				case SceneType.Game:
					break;
			}

			// Each listener is notified only if its instance currently exists.
			if (GuiManager.Instance != null)
				GuiManager.Instance.SceneWasLoaded(instance.sceneType);

			if (AudioManager.Instance != null)
				AudioManager.Instance.SceneWasLoaded(instance.sceneType);

			if (MiniMapManager.Instance)
				MiniMapManager.Instance.SceneWasLoaded(instance.sceneType);

			if (MapDescriptionLoader.Instance)
				MapDescriptionLoader.Instance.SceneWasLoaded(instance.sceneType);

			if (Singleton.Instance != null)
				Singleton.Instance.SceneWasLoaded(instance.sceneType);

			// The cast truncates to whole seconds, so a 2.9-second load reports 2; the time is
			// measured from the loadStartTime set in LateInitialize.
			ClientAnalytics.instance.SendEvent(new GameEvent("sceneLoadComplete")
				.AddParam("scene", instance.sceneName)
				.AddParam("loadTime", (int)(DateTime.Now - instance.loadStartTime).TotalSeconds));
		}
	}
}
