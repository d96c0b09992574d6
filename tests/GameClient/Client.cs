using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Common;
using Common.Lobby;
using Common.Lobby.Protocol;
using GameClient;
using GameClient.Analytics;
using GameClient.Network;
using GameClient.UI;
using UnityEngine;
using Xunit;

namespace Tests.GameClient
{
	// the Unity stand-in keeps one engine per process: its tests run one at a time
	[CollectionDefinition("Unity", DisableParallelization = true)]
	public class UnityCollection
	{
	}

	// the client's start as Launcher.Awake, Launcher.Launch and Singleton.Initialize join it, without
	// the version check, the AutoServer (port 7000) and the game server's UDP socket
	static class Client
	{
		static readonly string resources = Directory.CreateTempSubdirectory("client-resources").FullName;

		static Client()
		{
			ILUtilities.Initer.Init();
			L2C.Init();
			C2L.Init();
			Application.persistentDataPath = Directory.CreateTempSubdirectory("client-data").FullName;
		}

		// a fresh engine; the Launcher loads a Config resource whose lobby is 127.0.0.1:lobbyPort;
		// then the singletons' manager and what Singleton.Initialize makes for the lobby
		public static LobbyNet Start(int lobbyPort)
		{
			LobbyNet.instance?.Stop();
			PlayerLoop.Reset();
			File.WriteAllText(Path.Combine(resources, "Config.xml"),
				"<Config><lobbyAddress>127.0.0.1</lobbyAddress><lobbyPort>" + lobbyPort + "</lobbyPort>" +
				"<loggerControlConfigUrl>http://127.0.0.1:9/</loggerControlConfigUrl></Config>");
			UnityEngine.Resources.root = resources;
			var launcher = new GameObject("Launcher").AddComponent<Launcher>();
			launcher.enabled = false; // no version check
			new GameObject("Singletons").AddComponent<SingletonManager>();
			new GameObject("MainCanvas").AddComponent<MainCanvas>();

			// of Singleton only its QueryExecutor: Initialize would also start the AutoServer and the UDP socket
			var singleton = (Singleton)RuntimeHelpers.GetUninitializedObject(typeof(Singleton));
			typeof(Singleton).GetProperty(nameof(Singleton.QueryExecutor)).SetValue(singleton, new global::ES.QueryExecutor(null));
			Singleton.Instance = singleton;
			new ClientMonitor();
			ClientAnalytics.instance = new ClientAnalytics(ClientMonitor.logger);
			return new LobbyNet();
		}

		// runs frames, each handing on the lobby's replies as Singleton.Update does, until done
		public static void RunUntil(Func<bool> done)
		{
			var clock = System.Diagnostics.Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out");
				PlayerLoop.RunFrame(0.02f);
				LobbyNet.instance.ProcessIncomingMessagesAndCallbacks();
				Thread.Sleep(2);
			}
		}

		public static C2L.Authorization Guest()
		{
			return new C2L.Authorization { authorizationType = C2L.AuthorizationType.GuestSignIn, id = "1", key = "secret" };
		}

		// the login coroutine as LoginManager starts it, answered with Success for userId
		public static void SignIn(LobbyPeer lobby, ulong userId)
		{
			SingletonManager.Instance.StartCoroutine(LobbyNet.instance.SendLoginData(Guest(), id => { }, () => { }));
			var auth = lobby.Receive<C2L.Authorization>();
			lobby.Reply(new L2C.AuthorizationResult { messageId = auth.messageId, result = L2C.TransactionResult.Result.Success, userId = userId });
			RunUntil(() => LobbyNet.instance.CurrentProfile != null);
			lobby.Receive<C2L.GetServerTime>(); // what the login asks next, left unanswered
		}
	}

	// the lobby's end of a loopback connection: it reads the client's frames and answers as the lobby does
	sealed class LobbyPeer : IDisposable
	{
		readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		readonly List<Message> received = new List<Message>();
		readonly LobbyMessageParser parser;
		readonly byte[] buffer = new byte[65536];
		int available;
		Socket socket;

		public LobbyPeer()
		{
			listener.Start();
			parser = new LobbyMessageParser((kind, packer) => C2L.unpackers[kind](packer), m => received.Add(m.message), 64);
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		// runs frames until the client has sent a message, which must be a T
		public T Receive<T>() where T : Message
		{
			Client.RunUntil(() =>
			{
				Read();
				return received.Count > 0;
			});
			var message = received[0];
			received.RemoveAt(0);
			return Assert.IsType<T>(message);
		}

		void Read()
		{
			if (socket == null)
			{
				if (!listener.Pending())
					return;
				socket = listener.AcceptSocket();
			}
			while (socket.Available > 0)
			{
				available += socket.Receive(buffer, available, buffer.Length - available, SocketFlags.None);
				var before = available;
				parser.Parse(buffer, 0, buffer.Length, ref available, null);
				Array.Copy(buffer, before - available, buffer, 0, available);
			}
		}

		public void Reply<T>(T message) where T : Message
		{
			var frame = new byte[65536];
			var packer = new BitPacker(frame, MessageParser.MessageHeaderSize, frame.Length - MessageParser.MessageHeaderSize);
			Common.Lobby.Protocol.Utility.Pack(message, packer);
			Common.Lobby.Protocol.Utility.PackHeader(message.Kind, (uint)packer.Length, frame, 0);
			socket.Send(frame, packer.Length + MessageParser.MessageHeaderSize, SocketFlags.None);
		}

		public void Dispose()
		{
			socket?.Close();
			listener.Stop();
		}
	}
}
