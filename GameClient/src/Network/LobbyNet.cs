/*
 * Keeps the game client's connection to the lobby server and caches the item, card, map and user
 * tables it sends back. The constructor registers itself as the static instance. SendLoginData
 * connects a primary client and authorizes it. The owner must call Update each frame to run the
 * connect timeout, the ping keepalive and the restore timeout, and must call
 * ProcessIncomingMessagesAndCallbacks to process replies. RestoreSession opens a second client
 * with the saved session key; if the server accepts it, that client replaces the primary one. The
 * request methods send through the primary client, then copy the reply into the cached tables or
 * pass it to a caller callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using GameClient.Analytics;
using GameClient.UI.MainMenu;
using UnityEngine; 
using LinkResult = Common.Lobby.Protocol.L2C.LinkResult;
using AuthorizationResult = Common.Lobby.Protocol.L2C.AuthorizationResult;
using RestoreSessionResult = Common.Lobby.Protocol.L2C.RestoreSessionResult;
using EquipResult = Common.Lobby.Protocol.L2C.EquipResult;
using LoginResult = Common.Lobby.Protocol.L2C.AuthorizationResult; 
using UnequipResult = Common.Lobby.Protocol.L2C.UnequipResult;
using Authorization = Common.Lobby.Protocol.C2L.Authorization;
using L2C = Common.Lobby.Protocol.L2C;

namespace GameClient.Network
{
	public class LobbyNet
	{
		/// <summary>
		/// Set by the constructor, so the most recently built object wins; TryLevelUp and
		/// MatchAwardReceived reach the profile and item tables through it.
		/// </summary>
		public static LobbyNet instance;

		public Common.ItemTables Items { get; private set; }
		public Common.CardTables Cards { get; private set; }
		public Common.MapTables Maps { get; private set; }
		public Common.UserTables Users { get; private set; }
		public Profile CurrentProfile { get; private set; }

		/// <summary>
		/// True from RestoreSession creating the restore client until a reply, an error or Update's
		/// timeout sets the field back to null.
		/// </summary>
		public bool ConnectionRestoreInProgress
		{
			get { return lobbyClientRestore != null; }
		}

		public delegate void MatchAwardReceivedCallback(Common.Lobby.Protocol.L2C.MatchAward matchAward);

		/// <summary>
		/// Parallel arrays copied as-is from a leaderboard top reply; entry i of ids, names and
		/// scores describe the same row.
		/// </summary>
		public class Leaderboard
		{
			public ulong[] ids;
			public string[] names;
			public int[] scores;
			public long localRank;
			public int localScore;
		}

		/// <summary>
		/// Grows by one each time a restore attempt errors or times out in Update, but not when the
		/// server refuses the restore. ResetReconnectTime zeroes it, which happens on login and
		/// after a successful restore.
		/// </summary>
		public int ConnectionRestoreTryCount { get; private set; }

		public bool KickedByLobby { get; private set; }

		/// <summary>
		/// Seconds Update has counted for the current restore client, with each frame adding at
		/// most 0.5 s.
		/// </summary>
		public float RestoreTime { get; private set; }

		public ulong CurrentMatchId { get; private set; }

		/// <summary>
		/// Starts true and is set back to true by the primary error callback. While it is true,
		/// Connected is false, incoming messages are not processed and Update skips the primary
		/// client.
		/// </summary>
		private bool lobbyClientInactive = true;

		Common.Lobby.LobbyClient lobbyClient;
		Common.Lobby.LobbyClient lobbyClientRestore;

		public bool RestoreConnectionAuthFailed { get; private set; }
		public long RestoreSessionKey { get; private set; }

		/// <summary>
		/// Seconds Update lets the primary client try to connect before it forces an error on it.
		/// </summary>
		public const float ConnectTime = 10.0F;
		/// <summary>
		/// Seconds a restore client may stay open, connected or not, before Update closes it and
		/// counts a failed try.
		/// </summary>
		public const float MaxRestoreTime = 15.0f;

		/// <summary>
		/// When a ping is still unanswered and the time since it was sent passes this, Update
		/// forces an error on the primary client.
		/// </summary>
		public const float MaxSendTime = 10.0f;
		const float PingTime = 5.0f;

		private float pingTimeElapsed;
		/// <summary>
		/// True from sending a ping until its pong arrives, so only one ping is ever outstanding.
		/// </summary>
		private bool pongWait;

		private float connectionTimeElapsed = 0.0f;

		/// <summary>
		/// Set by a kick and by a refused restore but never cleared in this class. While it is set,
		/// SendLoginData stops waiting for a connection.
		/// </summary>
		public volatile bool showErrorWindow = false;

		public bool Connecting { get; private set; }
		public bool Connected
		{
			get
			{
				if (lobbyClient == null || lobbyClientInactive) { return false; }
				return lobbyClient.Connected;
			}
		}

		public bool LobbyClientCreated
		{
			get { return lobbyClient != null && !lobbyClientInactive; }
		}

		public L2C.MatchFinishTable LastMatchFinishTable { get; private set; }
		public DateTime LastMatchFinishTableTime { get; private set; }

		/// <summary>
		/// Zeroed by SendToBattleRequest and raised after each match finish request; the log shows
		/// the value before it is raised.
		/// </summary>
		public int LastMatchFinishTableRequestTryCount { get; private set; }
		/// <summary>
		/// True between sending a match finish request and receiving a MatchFinishTable. A
		/// successful login or restore sends the request again while it is still true.
		/// </summary>
		public bool UncompletedMatchInfoRequest { get; private set; }

		public bool UncompletedCurrentMatchInfoRequest { get; private set; }

		/// <summary>
		/// Set from the current match reply (any non-zero match id counts as in a match) and
		/// cleared at once by DisconnectFromGameServer.
		/// </summary>
		public bool InMatch { get; private set; }

		/// <summary>
		/// Keyed by league. SendLeaderboardTopRequest removes an entry and puts it back when the
		/// reply arrives.
		/// </summary>
		public readonly Dictionary<ulong, Leaderboard> leaderboards = new Dictionary<ulong, Leaderboard>();

		/// <summary>
		/// Optional. When it is null, game server list replies are dropped and ToBattle requests
		/// carry no ping data.
		/// </summary>
		public Pinger pinger;

		/// <summary>
		/// Set once the connect timeout has forced an error, so Update does not force it again for
		/// the same client. SendLoginData clears it for each new attempt.
		/// </summary>
		private bool connectErrorReceived;

		/// <summary>
		/// Analytics setup and the login events run only on the first successful login after
		/// construction or after ResetFirstLogin; later logins only update the user id.
		/// </summary>
		private bool firstLogin = true;

		/// <summary>
		/// The four tables start empty until RequestItemsAndCards, RequestMaps and the profile
		/// requests fill them.
		/// </summary>
		public LobbyNet()
		{
			instance = this;

			Items = new Common.ItemTables();
			Cards = new Common.CardTables();
			Users = new Common.UserTables();
			Maps = new Common.MapTables();
		}

		public void ResetFirstLogin()
		{
			firstLogin = true;
		}

		/// <summary>
		/// Closes only the primary client. The restore client and the inactive flag are left as
		/// they are.
		/// </summary>
		public void Stop()
		{
			if (lobbyClient != null)
			{
				lobbyClient.Close();
			}
		}

		/// <summary>
		/// Uses two separate try blocks so that an exception while processing the primary client
		/// does not stop the restore client from processing. Exceptions are logged and not
		/// rethrown.
		/// </summary>
		public void ProcessIncomingMessagesAndCallbacks()
		{
			try
			{
				if (lobbyClient != null && !lobbyClientInactive)
				{
					lobbyClient.ProcessIncomingMessages();
				}
			}
			catch (Exception e)
			{
				ClientMonitor.logger.Error(Common.Debug.LogTag.Match, "Could not process incoming message: " + e, 0L);
			}
			try
			{
				if (lobbyClientRestore != null)
				{
					lobbyClientRestore.ProcessIncomingMessages();
				}
			}
			catch (Exception e)
			{
				ClientMonitor.logger.Error(Common.Debug.LogTag.Match, "Could not process incoming message (restore client): " + e, 0L);
			}
		}

		/// <summary>
		/// Creates a new client, but neither connects nor stores it; the caller sets its callbacks,
		/// connects it and decides whether it becomes the primary or the restore client.
		/// </summary>
		private Common.Lobby.LobbyClient InitLobbyClient()
		{
			string lobbyAddress = Launcher.ConfigStorage.lobbyAddress;

			ClientMonitor.logger.Log(Common.Debug.LogTag.Match, $"Connect to lobby. Address: {lobbyAddress}", 0L);

			IPAddress address;
			try
			{
				// Picks the first IPv4 address. If there is none, First throws, and the catch
				// below falls back to the loopback address, the same as for a DNS failure.
				address = Dns.GetHostAddresses(Launcher.ConfigStorage.lobbyAddress).Where((IPAddress a) => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).First();
			}
			catch(Exception e)
			{
				ClientMonitor.logger.Error(Common.Debug.LogTag.Match, "DNS GetHostAddresses Error: " + e, 0L);
				ClientMonitor.logger.Warning(Common.Debug.LogTag.Match, "Using 127.0.0.1 lobby address!", 0L);
				address = IPAddress.Parse("127.0.0.1");
			}

			// Message kinds are decoded by indexing L2C.unpackers with the kind byte. The last
			// argument is the number of names in MessageKind.
			var lc = new Common.Lobby.LobbyClient(4096, (byte kind, Common.BitPacker unpacker) => L2C.unpackers[kind](unpacker), new IPEndPoint(address, Launcher.ConfigStorage.lobbyPort), Enum.GetNames(typeof(L2C.MessageKind)).Length);
			// Installs the primary client's error callback here. RestoreSession replaces it on
			// restore clients and puts it back if a client becomes the primary one.
			SetErrorCallback(lc);
			lc.SetHandler<L2C.Kick>((byte)L2C.MessageKind.Kick, Kick);
			lc.SetHandler<L2C.MatchAward>((byte)L2C.MessageKind.MatchAward, MatchAwardReceived);
			lc.SetHandler<L2C.ToBattleResult>((byte)L2C.MessageKind.ToBattleResult, ToBattleResultReceived);
			lc.SetHandler<L2C.GetGameServersResult>((byte)L2C.MessageKind.GetGameServersResult, (L2C.GetGameServersResult r) =>
			{
				if (pinger != null)
				{
					pinger.ReceiveGameServers(r);
				}
			});
			lc.SetHandler<L2C.MatchFinishTable>((byte)L2C.MessageKind.MatchFinishTable, MatchFinishTableReceived);
			// Cleared on every new client, including restore clients, so a kick flag lasts only
			// until the next connect or restore attempt.
			KickedByLobby = false;
			return lc;
		}

		/// <summary>
		/// Only sets flags; it does not close the connection.
		/// </summary>
		private void Kick(L2C.Kick kick)
		{
			ClientMonitor.logger.Add(Common.Debug.LogLevel.Info, Common.Debug.LogTag.Match, "Kicked by lobby! Reason: " + kick.reason, 0L);
			KickedByLobby = true;
			showErrorWindow = true;
		}

		/// <summary>
		/// Whatever client is passed in, the callback marks the primary slot inactive and ends
		/// Connecting, which stops message processing and Update's checks for the primary client.
		/// </summary>
		private void SetErrorCallback(Common.Lobby.LobbyClient c)
		{
			c.errorCallback = delegate (string error)
			{
				ClientMonitor.logger.Error(Common.Debug.LogTag.Match, "Lobby client: " + error, 0L);
				Connecting = false;
				lobbyClientInactive = true;
			};
		}

		/// <summary>
		/// Like the other plain request methods below, this needs a primary client created by
		/// SendLoginData; the callback gets the server's reply.
		/// </summary>
		public void SendLinkData(Common.Lobby.Protocol.C2L.Link link, Action<LinkResult> callback)
		{
			lobbyClient.Send(link, callback);
		}

		public void SendLevelRequest(ulong accountID, Action<Common.Lobby.Protocol.L2C.GetProfileLevelResult> callback)
		{
			lobbyClient.Send(new Common.Lobby.Protocol.C2L.GetProfileLevel() { userId = accountID }, callback);
		}

		public void CheckAccountLinks(string googleId, ulong vkId, Action<L2C.CheckAccountLink> callback)
		{
			lobbyClient.Send(new Common.Lobby.Protocol.C2L.CheckAccountLink() { googleId = googleId, vkId = vkId }, callback);
		}

		/// <summary>
		/// Starts the restore counters again; used when a new login begins and after a successful
		/// restore.
		/// </summary>
		public void ResetReconnectTime()
		{
			ConnectionRestoreTryCount = 0;
			RestoreTime = 0.0f;
		}

		/// <summary>
		/// Unity coroutine that must run to completion for the login to finish. It resets the flags
		/// and timers, replaces any old primary client with a new connected one, and sends the
		/// authorization once the client reports Connected.
		/// </summary>
		public IEnumerator SendLoginData(Authorization auth, Action<ulong> onSuccess, Action onError)
		{
			RestoreConnectionAuthFailed = false;
			UncompletedCurrentMatchInfoRequest = false;
			Connecting = true;

			if (lobbyClient != null)
			{
				lobbyClient.Close();
			}

			// Resetting the counters makes Update's connect timeout and keepalive count from this
			// attempt instead of the previous connection.
			connectionTimeElapsed = 0.0f;
			pingTimeElapsed = 0f;
			pongWait = false;

			ResetReconnectTime();

			// Cleared before the client is created and connected, so an error raised during
			// Connect, which sets it back to true, is not overwritten and the wait below sees it.
			lobbyClientInactive = false;
			lobbyClient = InitLobbyClient();
			lobbyClient.Connect();
			connectErrorReceived = false;
			// The wait has no timer of its own; Update counts the connect timeout against
			// ConnectTime while this loop yields each frame.
			while (lobbyClient != null && !lobbyClient.Connected)
			{
				// A failed connect leaves the client inactive: the wait ends without onError, which
				// would clear saved sign-in data as for a refused login.
				if (showErrorWindow || lobbyClientInactive)
				{
					Connecting = false;
					yield break;
				}
				yield return new WaitForEndOfFrame();
			}
			Connecting = false;

			if (lobbyClient == null)
			{
				yield break;
			}

			// Logs only whether the key is empty, never the key itself.
			ClientMonitor.logger.Log(Common.Debug.LogTag.Match | Common.Debug.LogTag.Auth, $"Login (Id={auth.id}, Key={(string.IsNullOrEmpty(auth.key) ? "empty" : "not empty")}, AuthType={auth.authorizationType})", 0L);
			lobbyClient.Send<Authorization, AuthorizationResult>(auth, (AuthorizationResult loginResponse) =>
			{
				if (loginResponse.result == LoginResult.Result.Success)
				{
					// Saved for RestoreSession, which sends it back with the user id.
					RestoreSessionKey = loginResponse.restoreSessionKey;
					// Later logins keep the existing profile object and change only its user id.
					if (!firstLogin)
					{
						CurrentProfile.UserId = loginResponse.userId;
					}
					else
					{
						firstLogin = false;
						CurrentProfile = new Profile() { UserId = loginResponse.userId };
						// The analytics session is reset with the server's session number and a
						// signup date formatted as year-month-day.
						ClientAnalytics.instance.Reset(new AnalitycsData()
						{
							sessionNum = loginResponse.sessionNum,
							signupDate = loginResponse.singupDate.ToString("yyyy-MM-dd"),
							matchesCountInCurrentSeesion = 0
						});
						ClientMonitor.logger.DistinctId = loginResponse.userId.ToString();
						var mixpanel = new MixpanelAnalytics(ClientMonitor.logger);
						mixpanel.Init(loginResponse.userId.ToString());
						ClientAnalytics.instance.AddClientAnalytics(mixpanel);
						// The second analytics sink is registered only outside the Unity editor.
						if (!Application.isEditor)
						{
							var devToDev = new DevToDevAnalytics(ClientMonitor.logger);
							devToDev.Init(loginResponse.userId.ToString());
							ClientAnalytics.instance.AddClientAnalytics(devToDev);
						}
						ClientAnalytics.instance.Start();

						ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, "Login successful", loginResponse.userId);

						if (loginResponse.isNewUser)
						{
							ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, "The user is new user", CurrentProfile.UserId);
							GameClient.Analytics.ClientAnalytics.instance.SendEvent(new GameClient.Analytics.GameEvent("newPlayer"));
						}
						GameClient.Analytics.ClientAnalytics.instance.SendEvent(new GameClient.Analytics.GameEvent("login"));
						GameClient.Analytics.ClientAnalytics.instance.SendEvent(new GameClient.Analytics.GameEvent("gameStarted"));

					}

					// The server time request is asynchronous, so onSuccess below runs before
					// ClientServerTimeDiff is updated.
					GetServerTime((DateTime serverTime)=>
					{
						ClientServerTimeDiff = DateTime.Now.Subtract(serverTime);
					});

					onSuccess(loginResponse.userId);
				
					// Sends again a match finish request that was still open when the previous
					// connection dropped.
					if (UncompletedMatchInfoRequest)
					{
						SendMatchFinishInfoRequest();
					}
				}
				else
				{
					// Reached only when the server refuses the authorization; connection failures
					// end the coroutine earlier without calling onError.
					onError();
					ClientMonitor.logger.Fatal(Common.Debug.LogTag.Auth, "Authorization failed!", 0L);
					GameClient.Analytics.ClientAnalytics.instance.SendEvent(new GameClient.Analytics.GameEvent("authorizationFailed"));
				}
			});
		}

		/// <summary>
		/// Must be called once per frame. Each frame adds unscaled delta time capped at 0.5 s, so a
		/// 3 s stall counts as 0.5 s and a timeout can only expire after enough frames, for example
		/// at least 30 frames for the 15 s restore limit.
		/// </summary>
		public void Update()
		{
			// While a restore client exists, only the restore timeout runs; the primary client's
			// connect timeout and keepalive are paused.
			if (lobbyClientRestore != null)
			{
				float deltaTime = Time.unscaledDeltaTime;

				if (deltaTime > 0.5f) { deltaTime = 0.5f; }
				RestoreTime += deltaTime;

				if (RestoreTime >= MaxRestoreTime)
				{
					ClientMonitor.logger.Error(Common.Debug.LogTag.Match, $"LobbyClient (restore session): Connection timed out!", 0);

					// The slot is cleared so RestoreSession's wait loop exits, and the try counter
					// lets the caller decide whether to retry.
					lobbyClientRestore.Close();
					lobbyClientRestore = null;

					++ConnectionRestoreTryCount;
				}
			}
			else if (lobbyClient != null && !lobbyClientInactive)
			{
				// Still connecting and no timeout forced yet: count toward ConnectTime. Otherwise
				// the branch below handles the keepalive.
				if (!connectErrorReceived && !lobbyClient.Connected)
				{
					float deltaTime = Time.unscaledDeltaTime;
					if (deltaTime > 0.5f) { deltaTime = 0.5f; }

					connectionTimeElapsed += deltaTime;

					if (connectionTimeElapsed > ConnectTime)
					{
						lobbyClient.ForceError(string.Format("LobbyClient: Connection timeout!"));
						connectErrorReceived = true;
						return;
					}
				}
				else
				{
					// Checked before this frame's time is added. Because pingTimeElapsed was
					// zeroed when the ping was sent, this measures time since the send.
					if (pingTimeElapsed > MaxSendTime && pongWait)
					{
						lobbyClient.ForceError(string.Format("LobbyClient: Message send time out!"));
						return;
					}

					float deltaTime = Time.unscaledDeltaTime;
					if (deltaTime > 0.5f) { deltaTime = 0.5f; }

					pingTimeElapsed += deltaTime;
					// Pings every PingTime seconds, counted from the last send. For example, a
					// ping sent at t=0 and answered at t=0.1 is followed by the next ping at about
					// t=5.
					if (pingTimeElapsed >= PingTime && !pongWait)
					{
						pingTimeElapsed = 0.0f;
						pongWait = true;
						// Captured by the pong callback to log the round trip time.
						DateTime DateTimeSended = DateTime.Now;

						lobbyClient.Send<Common.Lobby.Protocol.C2L.Ping, L2C.Pong>(new Common.Lobby.Protocol.C2L.Ping(), (L2C.Pong pong) =>
						{
							pongWait = false;

							ClientMonitor.logger.Trace(Common.Debug.LogTag.Match, "Client ping to lobby: " + (int)(DateTime.Now - DateTimeSended).TotalMilliseconds + " ms", 0L);
						});
					}
				}
			}
		}

		/// <summary>
		/// Unity coroutine that needs a prior successful login, because the request sends
		/// CurrentProfile.UserId and RestoreSessionKey. Any earlier restore client is closed and
		/// replaced.
		/// </summary>
		public IEnumerator RestoreSession()
		{
			if (lobbyClientRestore != null)
			{
				lobbyClientRestore.Close();
			}

			lobbyClientRestore = InitLobbyClient();

			// Replaces the primary error callback set in InitLobbyClient, so restore errors clear
			// only the restore slot and count a try, leaving the primary client's inactive flag
			// alone.
			lobbyClientRestore.errorCallback = delegate (string error)
			{
				ClientMonitor.logger.Error(Common.Debug.LogTag.Match, "Lobby client (restore session): " + error, 0L);
				lobbyClientRestore.Close();
				lobbyClientRestore = null;
				++ConnectionRestoreTryCount;
			};
			// Connects only now: a connect refused at once calls the error callback inside Connect.
			lobbyClientRestore.Connect();

			// The keepalive timers are shared with the primary client and reset here. RestoreTime
			// restarts so Update's 15 s window begins now.
			pingTimeElapsed = 0f;
			pongWait = false;
			RestoreTime = 0.0f;

			// Ends early if the error callback or Update's timeout cleared the slot, or if the
			// client was closed.
			while (lobbyClientRestore == null || !lobbyClientRestore.Connected)
			{
				if (lobbyClientRestore == null || lobbyClientRestore.IsClosed)
					yield break;
				yield return new WaitForEndOfFrame();
			}

			// The reply handler is set before the request is sent, so the RestoreSessionResult has
			// a handler whenever it is processed.
			lobbyClientRestore.SetHandler((byte)L2C.MessageKind.RestoreSessionResult, (Action<RestoreSessionResult>)((result) =>
			{
				// On refusal, the restore client is dropped and the error window is flagged. The
				// primary client is left as it was.
				if (result.result == RestoreSessionResult.Result.Failure)
				{
					lobbyClientRestore.Close();
					lobbyClientRestore = null;

					RestoreConnectionAuthFailed = true;
					showErrorWindow = true;

					ClientMonitor.logger.Add(Common.Debug.LogLevel.Error, Common.Debug.LogTag.Match, "Restore session error...", 0L);
					return;
				}

				// On acceptance, the restore client becomes the primary one and is marked active,
				// and its error callback goes back to the primary variant. The old client gets the
				// new one in RestoreCallbacks while it is still open, and only then is closed.
				var oldClient = lobbyClient;
				lobbyClient = lobbyClientRestore;
				lobbyClientInactive = false;

				lobbyClientRestore = null;

				SetErrorCallback(lobbyClient);

				oldClient.RestoreCallbacks(lobbyClient);
				oldClient.Close();

				ResetReconnectTime();

				ClientMonitor.logger.Add(Common.Debug.LogLevel.Info, Common.Debug.LogTag.Match, "Restore session complete!", 0L);

				if (UncompletedMatchInfoRequest)
				{
					SendMatchFinishInfoRequest();
				}
			}));

			ClientMonitor.logger.Add(Common.Debug.LogLevel.Info, Common.Debug.LogTag.Match, "Send restore session message...", 0L);
			// Sent without a callback; the reply is handled by the RestoreSessionResult handler
			// set above.
			lobbyClientRestore.Send(new Common.Lobby.Protocol.C2L.RestoreSession() { userId = CurrentProfile.UserId, restoreSessionKey = RestoreSessionKey });
		}

		public void GetServerTime(Action<DateTime> callback)
		{
			lobbyClient.Send<Common.Lobby.Protocol.C2L.GetServerTime, L2C.GetServerTimeResult>(new Common.Lobby.Protocol.C2L.GetServerTime(), (L2C.GetServerTimeResult result) =>
			{
				callback(result.dateTime);
			});
		}

		/// <summary>
		/// Returns local time minus the offset measured at login. For example, if the client clock
		/// read 12:00:05 when the server reported 12:00:00, the offset is 5 s and a local 13:00:05
		/// gives 13:00:00.
		/// </summary>
		public DateTime CurrentDateTime()
		{
			return DateTime.Now.Subtract(ClientServerTimeDiff);
		}

		public TimeSpan ClientServerTimeDiff;

		/// <summary>
		/// Sent without a callback; the reply goes to the GetGameServersResult handler, which
		/// passes it to the pinger.
		/// </summary>
		public void GetGameServers()
		{
			lobbyClient.Send(new Common.Lobby.Protocol.C2L.GetGameServers());
		}

		/// <summary>
		/// onSuccess gets the full reply; any other result calls onFailed with no details.
		/// </summary>
		public void TakeExtractedContent(ulong extractor, Action<L2C.TakeExtractedContentResult> onSuccess, Action onFailed, bool forcibly = false)
		{
			lobbyClient.Send(new Common.Lobby.Protocol.C2L.TakeExtractedContent() { extractor = extractor, forcibly = forcibly }, (L2C.TakeExtractedContentResult result) =>
			{
				Debug.Log(result.result);
				if (result.result == L2C.TakeExtractedContentResult.Result.Success)
				{
					onSuccess(result);
				}
				else
				{
					onFailed();
				}
			});
		}

		/// <summary>
		/// Sends the two requests one after the other: cards are requested only once the items
		/// reply has been copied, and onComplete runs after both. Unlike RequestMaps, onComplete is
		/// not checked for null.
		/// </summary>
		public void RequestItemsAndCards(Action onComplete)
		{
			ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, "Requesting Items and Cards...", CurrentProfile.UserId);
			lobbyClient.Send<Common.Lobby.Protocol.C2L.GetItems, L2C.GetItemsResult>(new Common.Lobby.Protocol.C2L.GetItems(), (L2C.GetItemsResult itemsResult)=>
			{
				// Copy replaces the local tables with the server's tables.
				Items.Copy(itemsResult.itemTables);
				ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, "...finished fetching items version=" + itemsResult.itemTables.Version, CurrentProfile.UserId);
				lobbyClient.Send<Common.Lobby.Protocol.C2L.GetCards, L2C.GetCardsResult>(new Common.Lobby.Protocol.C2L.GetCards(), (L2C.GetCardsResult cardsResult)=>
				{
					Cards.Copy(cardsResult.cardTables);
					ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, "...finished fetching cards version=" + cardsResult.cardTables.Version, CurrentProfile.UserId);

					onComplete();
				});
			});
		}

		public void RequestMaps(Action onComplete)
		{
			ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, "Requesting Maps...", CurrentProfile.UserId);
			lobbyClient.Send<Common.Lobby.Protocol.C2L.GetMaps, L2C.GetMapsResult>(new Common.Lobby.Protocol.C2L.GetMaps(), (L2C.GetMapsResult mapsResult) =>
			{
				Maps.Copy(mapsResult.mapTables);
				ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, "...finished fetching items version=" + mapsResult.mapTables.Version, CurrentProfile.UserId);
				if (onComplete != null)
				{
					onComplete();
				}
			});
		}

		public void RequestProfile(Action onProfileLoaded)
		{
			ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, "Requesting profile...", CurrentProfile.UserId);
			lobbyClient.Send<Common.Lobby.Protocol.C2L.GetProfile, L2C.GetProfileResult>(new Common.Lobby.Protocol.C2L.GetProfile(), (L2C.GetProfileResult getProfileResult) =>
			{
				OnRequestProfile(getProfileResult);
				if (onProfileLoaded != null)
				{
					onProfileLoaded();
				}
			});
		}

		/// <summary>
		/// Throws on any result other than Success, so the callbacks that call it do not reach
		/// their own success callback after a failed profile fetch.
		/// </summary>
		public void OnRequestProfile(L2C.GetProfileResult getProfileResult)
		{
			if (getProfileResult.result == L2C.GetProfileResult.Result.Success)
			{
				ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, "...finished fetching profile", CurrentProfile.UserId);
				Users.Copy(getProfileResult.userTables);
				ClientMonitor.instance.AddTableset("Users", Users);
			}
			else
			{
				throw new Exception("Get profile failed! Status: " + getProfileResult.result);
			}
		}

		/// <summary>
		/// On success the profile is fetched again before onPurchaseSuccess runs, so callers see
		/// the updated user tables. On failure only onPurchaseFailed runs. Both callbacks may be
		/// null.
		/// </summary>
		public void RequestPurchase(ulong price, Action<L2C.BuyBundleResult> onPurchaseSuccess, Action onPurchaseFailed, int amount = 1)
		{
			ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, $"Requesting purchase bundle by price={price}...", CurrentProfile.UserId);
			lobbyClient.Send(new Common.Lobby.Protocol.C2L.Purchase() { price = price, amount = amount }, (L2C.BuyBundleResult buyBundleResult) =>
			{
				ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, $"...purchase response status={buyBundleResult.result.ToString()}", CurrentProfile.UserId);
				if (buyBundleResult.result == L2C.BuyBundleResult.Result.Success)
				{
					ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, "Received items: ", CurrentProfile.UserId);
					for (int i = 0; i < buyBundleResult.ItemAmount.Length; i++)
					{
						ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, $"itemId={buyBundleResult.ItemAmount[i].item} amount={buyBundleResult.ItemAmount[i].amount}", CurrentProfile.UserId);
					}

					ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, "Requesting profile ...", CurrentProfile.UserId);
					lobbyClient.Send<Common.Lobby.Protocol.C2L.GetProfile, L2C.GetProfileResult>(new Common.Lobby.Protocol.C2L.GetProfile(), (L2C.GetProfileResult getProfileResult) =>
					{
						OnRequestProfile(getProfileResult);
						if (onPurchaseSuccess != null)
						{
							onPurchaseSuccess(buyBundleResult);
						}
					});
				}
				else
				{
					Debug.LogWarning("Purchase failed! Status:" + buyBundleResult.result.ToString());
					if (onPurchaseFailed != null)
					{
						onPurchaseFailed();
					}
				}
			});
		}

		/// <summary>
		/// The local user tables are changed only on Success, using the equipped id from the
		/// server, but onComplete always runs and must not be null.
		/// </summary>
		public void RequestEquip(ulong possesion, ulong loadout, Common.EquipmentSlot slot, Action onComplete)
		{
			ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, $"Requesting equip possession={possesion}, loadout={loadout}, slot={slot}...", CurrentProfile.UserId);
			lobbyClient.Send(new Common.Lobby.Protocol.C2L.Equip() { possession = possesion, loadout = loadout, slot = slot }, (Action<EquipResult>)((equipResult) =>
			{
				if (equipResult.result == EquipResult.Result.Success)
				{
					Common.Lobby.Functions.EquipPossession(Users, equipResult.equippedId, loadout, possesion, slot);
				}
				onComplete();
			}));
		}

		/// <summary>
		/// Same pattern as RequestEquip: a local change only on Success, and onComplete always
		/// runs.
		/// </summary>
		public void RequestUnequip(ulong loadout, Common.EquipmentSlot slot, Action onComplete)
		{
			ClientMonitor.logger.Log(Common.Debug.LogTag.Auth, $"Requesting unequip, loadout={loadout}, slot={slot}...", CurrentProfile.UserId);
			lobbyClient.Send(new Common.Lobby.Protocol.C2L.Unequip() { loadout = loadout, slot = slot }, (Action<UnequipResult>)((unequipResult) =>
			{
				if (unequipResult.result == UnequipResult.Result.Success)
				{
					Common.Lobby.Functions.UnequipPossession(Users, loadout, slot);
				}
				onComplete();
			}));
		}

		/// <summary>
		/// Resets the match id and the finish request counter for the new match. The reply comes
		/// back through the ToBattleResult handler, not a callback.
		/// </summary>
		public void SendToBattleRequest(string levelName)
		{
			LastMatchFinishTableRequestTryCount = 0;
			CurrentMatchId = 0;
			Common.Lobby.Protocol.C2L.ToBattle toBattle = new Common.Lobby.Protocol.C2L.ToBattle()
			{
				map = levelName
			};
			if (pinger != null)
			{
				pinger.AddPings(toBattle);
			}
			lobbyClient.Send(toBattle);
		}

		/// <summary>
		/// SceneDoesNotMatch is handled like Success. The game server endpoint is built as address
		/// colon port, and the confirmed scene comes from the reply, so it may differ from the
		/// requested level.
		/// </summary>
		private void ToBattleResultReceived(Common.Lobby.Protocol.L2C.ToBattleResult toBattleResult)
		{
			if (toBattleResult.result == Common.Lobby.Protocol.L2C.ToBattleResult.Result.Success
			    || toBattleResult.result == Common.Lobby.Protocol.L2C.ToBattleResult.Result.SceneDoesNotMatch)
			{
				GameClient.UI.MainMenu.Views.MatchResults.MatchResultsView.UpdateLastFixedRating();
				CurrentMatchId = toBattleResult.matchId;
				Common.Game.Net.instance.SetServer(toBattleResult.serverAdress + ":" + toBattleResult.serverPort, toBattleResult.sessionKey, CurrentProfile.UserId, CurrentMatchId);
				MatchSearchingModel.ConfirmedScene = toBattleResult.map;
			}
			else
			{
				ClientMonitor.logger.Error(Common.Debug.LogTag.Match, "Lobby returned " + toBattleResult.result + " for play request", 0);
				Debug.Log("Lobby returned " + toBattleResult.result + " for play request");
				MainMenuApplication.Instance.View.MatchSearchingView.ShowSceneConfirmingError();
			}
		}

		/// <summary>
		/// InMatch is cleared before the reply arrives. On success, health and possessions are
		/// merged into the user tables, and the menu views are refreshed only if the main menu
		/// exists.
		/// </summary>
		public void DisconnectFromGameServer()
		{
			InMatch = false;
			lobbyClient.Send(new Common.Lobby.Protocol.C2L.ToMainMenu(), (Action<Common.Lobby.Protocol.L2C.ToMainMenuResult>)((result) =>
			{
				if (result.success)
				{
					this.Users.possessionHealth.Merge(result.possesionHealth);
					this.Users.possession.Merge(result.possesion);

					if (MainMenuApplication.Instance != null)
					{
						MainMenuApplication.Instance.Model.ArsenalPanelModel.WeaponsListModel.RefreshUserInfo();
						MainMenuApplication.Instance.View.ArsenalNewView.RefreshUserInfo(null);
						MainMenuApplication.Instance.Controller.ArsenalController.ConsumableItemsController.RefreshUserInfo();
						MainMenuApplication.Instance.View.EquipmentPreviewView.RefreshUserInfo();
					}
				}
			}));
		}

		/// <summary>
		/// The callback runs only on success; a failed purchase gives the caller no signal apart
		/// from the log.
		/// </summary>
		public void BuyProductGoogle(string receipt, Action callback)
		{
			Common.Lobby.Protocol.C2L.PurchaseGoogle purchase = new Common.Lobby.Protocol.C2L.PurchaseGoogle()
			{
				receipt = receipt
			};

			lobbyClient.Send(purchase, (Action<Common.Lobby.Protocol.L2C.PurchaseGoogleResult>)((response) =>
			{
				Debug.Log("Response: " + (response.success ? "success" : "failure"));
				if (response.success)
				{
					callback();
				}
			}));
		}

		public void RequestRepairPossession(ulong possession, Action<bool> callback)
		{
			Common.Lobby.Protocol.C2L.RepairPossession repairPossession = new Common.Lobby.Protocol.C2L.RepairPossession()
			{
				possession = possession
			};

			lobbyClient.Send(repairPossession, (Action<Common.Lobby.Protocol.L2C.RepairPossessionResult>)((response) =>
			{
				callback(response.success);
			}));
		}

		/// <summary>
		/// Fetches the profile again, then adds up the award's currency. For each received bundle,
		/// matching bundle rows are multiplied by the award amount and rounded. For example, a
		/// bundle awarded twice with a soft currency row of 50 adds 100 to the soft total. The
		/// profile result is copied without checking its status.
		/// </summary>
		private void MatchAwardReceived(Common.Lobby.Protocol.L2C.MatchAward matchAward)
		{
			lobbyClient.Send(new Common.Lobby.Protocol.C2L.GetProfile(), (Action<Common.Lobby.Protocol.L2C.GetProfileResult>)((getProfileResult) =>
			{
				Users.Copy(getProfileResult.userTables);
				int xpCoeff = 0;
				int goldCountMultiplier = 0;
				foreach (var matchAwardInfo in matchAward.receivedAwards)
				{
					foreach (var bundle in instance.Items.bundleContent.data)
					{
						if (bundle.bundle == matchAwardInfo.bundle)
						{
							if (bundle.item == ItemsManager.Instance.HardCurrencyId)
							{
								xpCoeff += Mathf.RoundToInt(bundle.amount * matchAwardInfo.amount);
							}
							else if (bundle.item == ItemsManager.Instance.SoftCurrencyId)
							{
								goldCountMultiplier += Mathf.RoundToInt(bundle.amount * matchAwardInfo.amount);
							}
						}
					}
				}

				// Analytics events are sent only for positive totals. The level up check and the
				// external callback follow, and the callback can run before a level up purchase
				// finishes.
				SendHardCurrencyReceived(xpCoeff);
				SendSoftCurrencyReceived(goldCountMultiplier);

				TryLevelUp();

				if (onMatchAwardReceivedCallback != null)
				{
					onMatchAwardReceivedCallback(matchAward);
				}
			}));
		}

		/// <summary>
		/// The requirement for the next level is at index level plus one. For example, at level 3
		/// with five entries, index 4 is checked. At the last level the table is too short and
		/// nothing happens. After each successful level purchase it calls itself again, so several
		/// levels can be gained one after another.
		/// </summary>
		void TryLevelUp()
		{
			int userLevel = instance.CurrentProfile.Level;
			int userXP = instance.CurrentProfile.Experience;

			LevelUpRequirementInfo[] levelUpRequirements = ItemsManager.Instance.LevelUpRequirements;
			if (levelUpRequirements.Length > userLevel + 1)
			{
				if (userXP >= levelUpRequirements[userLevel + 1].experienceRequirement)
				{
					instance.RequestPurchase(levelUpRequirements[userLevel + 1].priceId, (Action<Common.Lobby.Protocol.L2C.BuyBundleResult>)((buyBundles) =>
					{
						GameEvent ge = new GameEvent("levelUp");
						ge.AddParam("level", (userLevel + 1).ToString());
						ClientAnalytics.instance.SendEvent(ge);

						TryLevelUp();
					}), () =>
					{
						ClientMonitor.logger.Warning(Common.Debug.LogTag.Profile, $"Level up from {userLevel} to {userLevel + 1} failed");
					});
				}
			}
		}

		/// <summary>
		/// Sends an event only when the amount is positive. The level is passed as is, and the
		/// amount is passed as a string.
		/// </summary>
		private void SendHardCurrencyReceived(int receivedHardCurrency)
		{
			if (receivedHardCurrency > 0)
			{
				GameEvent ge = new GameEvent("hardCurrencyReceived");
				ge.AddParam("level", instance.CurrentProfile.Level);
				ge.AddParam("amount", receivedHardCurrency.ToString());
				ge.AddParam("source", "Match");
				ClientAnalytics.instance.SendEvent(ge);
			}
		}

		/// <summary>
		/// Handles both replies to requests and unrequested finish tables; either one clears the
		/// pending request flag.
		/// </summary>
		private void MatchFinishTableReceived(L2C.MatchFinishTable matchFinishTable)
		{
			UncompletedMatchInfoRequest = false;
			LastMatchFinishTableTime = DateTime.Now;
			LastMatchFinishTable = matchFinishTable;
			ClientMonitor.logger.Add(Common.Debug.LogLevel.Info, Common.Debug.LogTag.Match,
				"Received match finish info. MatchID: " + matchFinishTable.matchId + " Success: " + matchFinishTable.success);
		}

		private void SendSoftCurrencyReceived(int receivedSoftCurrency)
		{
			if (receivedSoftCurrency > 0)
			{
				GameEvent ge = new GameEvent("softCurrencyReceived");
				ge.AddParam("level", instance.CurrentProfile.Level);
				ge.AddParam("amount", receivedSoftCurrency.ToString());
				ge.AddParam("source", "match");
				ClientAnalytics.instance.SendEvent(ge);
			}
		}

		/// <summary>
		/// Sent without a callback; the reply comes through MatchFinishTableReceived. The time
		/// stamp is also set here, so it holds the time of the last request or the last receipt.
		/// </summary>
		public void SendMatchFinishInfoRequest()
		{
			UncompletedMatchInfoRequest = true;
			LastMatchFinishTableTime = DateTime.Now;
			lobbyClient.Send<Common.Lobby.Protocol.C2L.MatchFinishInfoRequest>(
				new Common.Lobby.Protocol.C2L.MatchFinishInfoRequest() { matchId = CurrentMatchId });

			ClientMonitor.logger.Add(Common.Debug.LogLevel.Info, Common.Debug.LogTag.Match,
				"Request match finish info. MatchID: " + CurrentMatchId + " Try: " + LastMatchFinishTableRequestTryCount);
			++LastMatchFinishTableRequestTryCount;
		}

		public void SendCurrentMatchInfoRequest()
		{
			UncompletedCurrentMatchInfoRequest = true;
			lobbyClient.Send<Common.Lobby.Protocol.C2L.CurrentMatchInfoRequest, L2C.CurrentMatchInfoResult>(new Common.Lobby.Protocol.C2L.CurrentMatchInfoRequest(),
				(L2C.CurrentMatchInfoResult result) =>
				{
					UncompletedCurrentMatchInfoRequest = false;
					InMatch = (result.matchId != 0);
				});
		}
		
		public void SetName(string name, Action<L2C.TransactionResult.Result> resultCallback)
		{
			lobbyClient.Send<Common.Lobby.Protocol.C2L.SetName, L2C.SetNameResult>(new Common.Lobby.Protocol.C2L.SetName() { name = name }, (L2C.SetNameResult result) =>
			{
				resultCallback(result.result);
			});
		}

		/// <summary>
		/// The old entry is removed first, so readers find no entry for the league until the new
		/// reply is stored.
		/// </summary>
		public void SendLeaderboardTopRequest(ulong league)
		{
			leaderboards.Remove(league);
			lobbyClient.Send<Common.Lobby.Protocol.C2L.GetLeaderboardTop, L2C.GetLeaderboardTopResult>(new Common.Lobby.Protocol.C2L.GetLeaderboardTop {league = league}, (L2C.GetLeaderboardTopResult result) =>
			{
				var leaderboard = new Leaderboard
				{
					ids = result.ids,
					names = result.names,
					scores = result.scores,
					localRank = result.rank,
					localScore = result.score
				};
				leaderboards[league] = leaderboard;
			});
		}

		public void GetLeaderboardPosition(ulong league, int topScore, Action<long> onPositionReceived)
		{
			lobbyClient.Send<Common.Lobby.Protocol.C2L.GetLeaderboardRankByScore, L2C.GetLeaderboardRankByScoreResult>(new Common.Lobby.Protocol.C2L.GetLeaderboardRankByScore() {league = league, topScore = topScore},
				(L2C.GetLeaderboardRankByScoreResult result) =>
				{
					// Adds one to the server's rank before passing it on, so a server rank of 0 is
					// reported as 1.
					onPositionReceived(result.rank+1);
				});
		}

		public void GetRandomNames(Action<string[]> onNamesReceived)
		{
			lobbyClient.Send<Common.Lobby.Protocol.C2L.GetRandomNames, L2C.GetRandomNamesResult>(new Common.Lobby.Protocol.C2L.GetRandomNames(), (L2C.GetRandomNamesResult result) =>
		   	{
			    onNamesReceived(result.names);
		   	});
		}

		/// <summary>
		/// Called at the end of MatchAwardReceived after the profile refresh; when it is null,
		/// nobody is notified.
		/// </summary>
		public MatchAwardReceivedCallback onMatchAwardReceivedCallback;
	}
}
