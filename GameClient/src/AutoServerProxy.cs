/*
 * Starts an AutoServer instance and runs its request handlers on whatever thread calls Update. The
 * server's callback only queues handlers, and Update runs them under a lock. On a Windows player
 * or editor the server has no local port and loads files over HTTP from the proxy host. In that
 * mode a background thread keeps connecting to the host and hands each connection to the server.
 * It waits until Update has run one queued handler, then closes the connection and reconnects. On
 * other platforms the server listens on the given port with a local doc root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AutoServer;
using BestHTTP;
using System.Net.Sockets;
using UnityEngine;
using static GameClient.Launcher;

namespace GameClient
{
	public class AutoServerProxy
	{
		private AutoServer.Server www;
		private volatile bool pending = true;
		private List<Action> wwwPendingRequests;

		private AutoResetEvent proxyHandlerCanRun;
		private TcpClient unityTcpClient;

		public AutoServer.Server InitServer(string name, int port, int proxyPort)
		{
			var useProxy = Application.platform == RuntimePlatform.WindowsPlayer ||
			               Application.platform == RuntimePlatform.WindowsEditor;

			var docRoot = useProxy ? "http://" + ConfigStorage.autoserverProxy + ":8080/htdocs" : "../../../TheDayAfterDeploy/htdocs";
			// -1 means no local listening port; Close and Update check Port > 0 to tell the two
			// modes apart.
			var localPort = useProxy ? -1 : port;
			www = Server.NewServer(name, docRoot, localPort, (query, handler) =>
			{
				lock (wwwPendingRequests)
					wwwPendingRequests.Add(handler);
			});

			Debug.Log("Application.platform = " + Application.platform);
			if (useProxy)
			{
				Debug.Log($"Started autoserver on port={localPort} docroot={docRoot}");
				proxyHandlerCanRun = new AutoResetEvent(false);
				unityTcpClient = new TcpClient();
				www.loadFile = query =>
				{
					byte[] data = null;
					bool done = false;
					// Blocks this thread until the request ends; a failed one (no response) gives
					// null, which the server answers with 404.
					new HTTPRequest(new Uri(query), (request, response) =>
					{
						data = response?.Data;
						done = true;
					}).Send();
					// Polls every millisecond because the loader must return the bytes
					// synchronously.
					while (!done)
						Thread.Sleep(1);
					return data;
				};
				new Thread(() => { ClientRequests(proxyPort); }).Start();
			}
			wwwPendingRequests = new List<Action>();
			return www;
		}

		private void ClientRequests(int port)
		{
			// Loops until Close clears pending; a failed connect is retried after 500 ms.
			while (pending)
			{
				try
				{
					unityTcpClient.Connect(ConfigStorage.autoserverProxy, port);
				}
				catch (Exception)
				{
					Thread.Sleep(500);
					continue;
				}

				try
				{
					// When the server takes a request, this thread blocks until Update runs one
					// handler and signals proxyHandlerCanRun.
					if (www.ServeRequest(unityTcpClient.Client))
						proxyHandlerCanRun.WaitOne();
				}
				catch (System.Net.Sockets.SocketException)
				{
				}
				catch (Exception e)
				{
					Debug.Log("AutoserverProxy: " + e);
				}
				unityTcpClient.Close();
				unityTcpClient = new TcpClient();
			}
			unityTcpClient.Close();
		}

		public void Close()
		{
			if (www != null && www.Port > 0)
				www.Stop();
			pending = false;
			if (unityTcpClient != null)
				unityTcpClient.Close();
		}

		public void Update()
		{
			if (www != null)
				lock (wwwPendingRequests)
				{
					if (www.Port > 0)
					{
						foreach (var handler in wwwPendingRequests)
							handler();
						wwwPendingRequests.Clear();
					}
					else
					{
						// Proxy mode runs one handler per call and releases the waiting worker
						// thread for each one.
						var handler = wwwPendingRequests.FirstOrDefault();
						if (handler != null)
						{
							handler();
							if (proxyHandlerCanRun != null)
								proxyHandlerCanRun.Set();
							wwwPendingRequests.RemoveAt(0);
						}
					}
				}
		}
	}
}
