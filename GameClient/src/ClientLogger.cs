/*
 * Extends the shared logger so that each entry is also written to the Android native log. It is
 * posted to the Logentries webhook when a configuration downloaded at startup allows it. Init must
 * run first: it records the main thread id, loads or creates a persistent unique id, routes Unity
 * log messages into Add and starts the configuration download. That download calls the supplied
 * callback whether or not it succeeds. Until the configuration arrives, Add only logs locally. A
 * TCP sender to the same service is defined alongside the HTTP one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Common.Debug;
using BestHTTP;
using UnityEngine;
using System.Text;

namespace GameClient
{
	/// <summary>
	/// Which users may send log entries to the remote service; read by name from the XML config.
	/// </summary>
	public enum LoggingMode
	{
		NoneLogging,
		LogByIdList
	}

	public class LoggerConfig
	{
		/// <summary>
		/// Appended to the webhook URL; if it is empty, nothing is sent remotely.
		/// </summary>
		public string Token;
		public LoggingMode LoggingMode;
		/// <summary>
		/// Entries pass only when their numeric level is not greater than this value.
		/// </summary>
		public LogLevel MinLevel;
		/// <summary>
		/// Comma-separated distinct ids, split without trimming, so "a, b" yields "a" and " b".
		/// </summary>
		public string UserIdList;
	}

	public class ClientLogger : Common.Debug.Logger
	{
		private static readonly bool IsEditor = Application.isEditor;
		private static AndroidJavaClass nativelogger;
		private const string EndPointUrl = "data.logentries.com";
		private const int maxReconnectAttempts = 3;
		public static ClientLogger Instance;
		
		public string DistinctId = "";
		public string UniqueId;
		public bool AllowSending = true;
		private LoggerConfig loggerConfig;
		private List<string> allowedUserIdList = new List<string>();
		private Socket socket;
		private SocketAsyncEventArgs socketAsyncArgs;
		/// <summary>
		/// Decremented by each failed connection pass of the TCP sender and reset to the maximum
		/// after a success; at zero, no more connections are tried.
		/// </summary>
		private int socketReconnectAttemts = maxReconnectAttempts;
		private const string PLAYERPREFS_UNIQUE_ID_KEY = "UNIQUE_ID_KEY";
		/// <summary>
		/// Set by Init; Add compares the current thread against it to decide whether a JNI attach
		/// is needed.
		/// </summary>
		private static int mainThreadId;

		public ClientLogger(int bufferSize) : base(bufferSize)
		{
		}

		public static void Init(string loggerConfigUrl, Action onInit)
		{
			mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			if (!IsEditor)
			{
				nativelogger = new AndroidJavaClass("com.dalrevik.nativelogger.NativeLogger");
			}

			Instance = new ClientLogger(5000);

			// The id persists across launches through PlayerPrefs, so entries from one install
			// share it.
			if (PlayerPrefs.HasKey(PLAYERPREFS_UNIQUE_ID_KEY))
			{
				Instance.UniqueId = PlayerPrefs.GetString(PLAYERPREFS_UNIQUE_ID_KEY);
			}
			else
			{
				Instance.UniqueId = Guid.NewGuid().ToString();
				PlayerPrefs.SetString(PLAYERPREFS_UNIQUE_ID_KEY, Instance.UniqueId);
			}

			Debug.Log("UID=" + Instance.UniqueId);

			// Maps Unity log types onto logger levels; any other type is dropped.
			Application.logMessageReceived += (condition, trace, type) =>
			{
				switch (type)
				{
					case LogType.Log:
						Instance.Add(LogLevel.Ok, LogTag.Common, condition, trace);
						break;
					case LogType.Assert:
					case LogType.Warning:
						Instance.Add(LogLevel.Warning, LogTag.Common, condition, trace);
						break;
					case LogType.Error:
					case LogType.Exception:
						Instance.Add(LogLevel.Error, LogTag.Common, condition, trace);
						break;
					default:
						return;
				}
			};
			Debug.Log("Downloading logger configuration from " + loggerConfigUrl);
			Instance.DownloadConfig(loggerConfigUrl, onInit);
		}

		public override void Add(LogLevel level, LogTag type, string message, string stackTrace, ulong entity = 0)
		{
			base.Add(level, type, message, stackTrace, entity);

			// Write to local android log
			if (!IsEditor)
			{
				// Error and Fatal call the Java method named Error, Warning calls Warning, and
				// everything else calls Info.
				var levelName = (level == LogLevel.Error || level == LogLevel.Fatal) ? "Error" : (level == LogLevel.Warning) ? "Warning" : "Info";

				// Do attach thread to access to Java side if this method called not from main thread.
				if (System.Threading.Thread.CurrentThread.ManagedThreadId != mainThreadId)
					AndroidJNI.AttachCurrentThread();
				nativelogger.CallStatic(levelName, "DEATHPOOL CLIENT LOGGER", $"[{type}] {message} StackTrace: {stackTrace}");
				// Detaches only threads that were attached above, so the main thread stays
				// attached.
				if (System.Threading.Thread.CurrentThread.ManagedThreadId != mainThreadId)
					AndroidJNI.DetachCurrentThread();
			}

			// Check block this messages by loggerConfiguration download from server
			if (loggerConfig == null)
				return;

			// Logger disabled
			if (string.IsNullOrEmpty(loggerConfig.Token))
				return;

			if (loggerConfig.LoggingMode == LoggingMode.NoneLogging)
				return;

			if (level > loggerConfig.MinLevel)
				return;

			// An empty id list lets every user send; a non-empty list limits sending to the listed
			// DistinctIds.
			if (loggerConfig.LoggingMode == LoggingMode.LogByIdList)
				if (allowedUserIdList.Count > 0)
					if (!allowedUserIdList.Contains(DistinctId))
						return;

			PostToLogentries(level, type, message, stackTrace);
		}

		private void PostToLogentries(LogLevel level, LogTag type, string message, string stackTrace)
		{
			// Only the first 8 characters of the unique id are sent, and the stack trace is sent
			// only for levels numerically at or above Error.
			var data = string.Format("{{\"UID\": \"{0}\", \"DID\": \"{1}\", \"lvl\": \"{2}\", \"t\":\"{3}\", \"msg\":\"{4}\", \"st\":\"{5}\"}}",
				UniqueId.Substring(0, 8), DistinctId, (int)level, (int)type, message, (int)level >= (int)LogLevel.Error ? stackTrace : String.Empty);
			// The token becomes the last path segment of the webhook URL.
			var request = new HTTPRequest(new Uri("https://webhook.logentries.com/noformat/logs/" + loggerConfig.Token), HTTPMethods.Post);
			request.AddHeader("Content-Type", "application/json");
			request.RawData = System.Text.Encoding.UTF8.GetBytes(data);
			request.Send();
		}

		private void PostToLongentriesTcp(LogLevel level, LogTag type, string message, string stackTrace)
		{
			if (socket == null || !socket.Connected)
			{
				// Each pass tries every resolved address on port 80 and keeps the first connected
				// socket; with maxReconnectAttempts at 3, three failed passes use up the counter.
				while (socketReconnectAttemts > 0 && (this.socket == null))
				{
					this.socket = null;
					foreach (var address in Dns.GetHostEntry(EndPointUrl).AddressList)
					{
						var ipe = new IPEndPoint(address, 80);
						var tmpSocket = new Socket(ipe.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
						tmpSocket.Connect(ipe);

						if (tmpSocket.Connected)
						{
							this.socket = tmpSocket;
							socketReconnectAttemts = maxReconnectAttempts;
							socketAsyncArgs = new SocketAsyncEventArgs();
							Debug.LogFormat("Connected socket to {0}", EndPointUrl);
							return;
						}
					}

					if (socket == null)
					{
						socketReconnectAttemts--;
						Debug.LogWarningFormat("Attempt to connect socket to {0}, Attempts left: {1}", EndPointUrl, socketReconnectAttemts);
					}
				}

				// Reached when no pass succeeded or the attempts were already used up; the socket
				// stays null, so nothing is sent.
				this.socket = null;
				Debug.LogWarningFormat("Cannot connect socket to {0}. No logs will be sent to ", EndPointUrl);
			}

			if (this.socket != null)
			{
				// The line starts with the token, includes st= only when the trace is non-empty,
				// and ends with \n\r.
				var data = string.Format("{6} UID={0} DID={1} lvl={2} t={3} m=\"{4}\" " +
				                         (String.IsNullOrEmpty(stackTrace) ? string.Empty : "st=\"{5}\" ") + "\n\r", UniqueId.Substring(0, 8), DistinctId, level, type, message,
					(int)level >= (int)LogLevel.Error ? stackTrace : String.Empty, loggerConfig.Token);
				var data_bytes = Encoding.UTF8.GetBytes(data);
				socketAsyncArgs.SetBuffer(data_bytes, 0, data_bytes.Length);

				this.socket.SendAsync(socketAsyncArgs);
			}
		}

		public void DownloadConfig(string url, Action onDownloadComplete)
		{
			var request = new HTTPRequest(new Uri(url),
				(httpRequest, response) =>
				{
					if (response != null && response.IsSuccess)
					{
						Debug.Log("... logger configuration downloaded from " + url);
						try
						{
							// Deserializes the response bytes with the config class and both enum
							// types registered as known types.
							loggerConfig = Common.Utility.DeserializeCustomObject<LoggerConfig>(response.Data,
								new[] { typeof(LoggerConfig), typeof(LoggingMode), typeof(LogLevel) });
							if (loggerConfig != null)
							{
								Debug.LogFormat("Logger configuration successfully loaded from {0}, Token:{1}, LogMode:{2}, MinLevel:{3}", url,
									string.IsNullOrEmpty(loggerConfig.Token) ? "none" : "set", loggerConfig.LoggingMode, loggerConfig.MinLevel);

								if (loggerConfig.LoggingMode == LoggingMode.LogByIdList)
								{
									if (!String.IsNullOrEmpty(loggerConfig.UserIdList))
									{
										allowedUserIdList = loggerConfig.UserIdList.Split(',').ToList();
									}
								}
							}
							else
							{
								Debug.LogError("Cannot parse logger configuration from " + url);
							}
						}
						catch (Exception e)
						{
							Debug.LogErrorFormat("Cannot parse logger configuration from {0}: Error:{1}", url, e.Message);
						}
					}
					else
					{
						Debug.LogError("Failed to download logger configuration from " + url);
					}

					// Called after success and after every failure, so the caller's startup
					// continues either way.
					onDownloadComplete();
				});
			request.Send();
		}
	}
}
