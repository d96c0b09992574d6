/*
 * Owns the client's process-wide services and registers itself with SingletonManager as
 * initializer, updater and destructor when it is constructed. Initialize sets frame pacing and
 * preferences, builds the protocol tables, starts ads and an optional AutoServer debug server
 * wired to ClientMonitor, and then creates and starts the Net and LobbyNet connections. Update
 * pumps those services once per call, and Destroy tears them down. SceneWasLoaded creates the game
 * match object whenever a game scene loads.
 */
using Common.Game;
using Common.Lobby.Protocol;
using GameClient.Analytics;
using GameClient.Loaders;
using GameClient.Network;
using GameClient.Storage;
using GameClient.UI;
using System;
using UnityEngine;
using UnityEngine.Advertisements;

namespace GameClient
{
	public class Singleton : IInitializator, IUpdater, IDestructor
	{
		public ES.QueryExecutor QueryExecutor { get; private set; }

		public Singleton()
		{
			// Instance is set before registration, so the last Singleton constructed becomes the
			// current one.
			Singleton.Instance = this;
			SingletonManager.AddInitializator(this);
			SingletonManager.AddUpdater(this);
			SingletonManager.AddDestructor(this);
		}

		public void Initialize()
		{
			QualitySettings.vSyncCount = 2;
			Application.targetFrameRate = 30;
			this.QueryExecutor = new ES.QueryExecutor(null);
			PlayerPreferences.Prepare();
			GameState.usePregeneratedCardActions = false;
			// The protocol tables are set up before the protocol version is computed and before the
			// network starts.
			DataPackerGame.Init(true);
			InterpolatorGame.Init();
			ILUtilities.Initer.Init();
			Protocol.Init(true);
			L2C.Init(true);
			C2L.Init(true);
			Protocol.CalculateProtocolVersion();
			Advertisement.Initialize(Launcher.ConfigStorage.unityAdsGameId, false);
			this.monitor = new ClientMonitor();
			this.monitor.UpdateTime();
			this.proxy = new AutoServerProxy();
			// A null result means the debug server is not running, and the monitor and table
			// editors are then left unwired.
			this.www = this.proxy.InitServer("client", 7000, 7071);
			if (this.www == null)
			{
				Debug.LogWarning("Failed to start AutoServer (or disabled in Common.dll)");
			}
			else
			{
				this.www.log = new Action<string>(Debug.Log);
				Debug.Log((this.www.Port > 0) ? ("AutoServer listening on port " + this.www.Port) : "AutoServer was started.");
				this.monitor.InitWWW(this.www);
				this.monitor.RegisterWWW(delegate(AutoServer.Server w, Common.Debug.Editor editor)
				{
					// Each editor reads LobbyNet.instance at the moment it is used, not when it is
					// registered.
					editor.AddTableSetEdit("users", () => LobbyNet.instance.Users);
					editor.AddTableSetEdit("items", () => LobbyNet.instance.Items);
					editor.AddTableSetEdit("cards", () => LobbyNet.instance.Cards);
				});
			}
			// This reads ClientMonitor.instance, so it has to come after the monitor is created
			// above.
			this.net = new Net
			{
				log = ClientMonitor.instance.Log
			};
			Net.instance = this.net;
			this.lobbyNet = new LobbyNet();
			ClientAnalytics.instance = new ClientAnalytics(ClientMonitor.logger);
			Launcher.ClientVersionText.Split(new char[]
			{
				'\n'
			});
			// The network is started only after every table, the monitor and analytics are in
			// place.
			this.net.Start();
			MainCanvas.AddProgress(0.2f);
		}

		public void Update()
		{
			this.net.Update();
			this.lobbyNet.Update();
			ClientAnalytics.instance.Update();
			this.monitor.UpdateTime();
			this.proxy.Update();
			// Incoming lobby messages and callbacks are handled after all the services have
			// updated this frame.
			this.lobbyNet.ProcessIncomingMessagesAndCallbacks();
		}

		public void Destroy()
		{
			// Only the instance still stored in Instance tears down, which also makes a second
			// Destroy call return without killing the network twice.
			if (Singleton.Instance != this)
			{
				return;
			}
			Singleton.Instance = null;
			this.net.Kill();
			this.net = null;
			this.lobbyNet.Stop();
			this.monitor = null;
			this.proxy.Close();
			this.proxy = null;
		}

		public void SceneWasLoaded(SceneLoader.SceneType sceneType)
		{
			if (sceneType == SceneLoader.SceneType.Game)
			{
				// A fresh object is made on every game scene load, and the field keeps only the
				// latest one.
				this.gameMatch = new GameObject("__GAME_MATCH__");
				this.gameMatch.AddComponent<GameMatchWrapper>();
			}
		}

		public static Singleton Instance;

		private GameObject gameMatch;

		private Net net;

		private LobbyNet lobbyNet;

		private AutoServerProxy proxy;

		private AutoServer.Server www;

		private ClientMonitor monitor;
	}
}
