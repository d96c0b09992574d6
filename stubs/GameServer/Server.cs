// Stand-in for the game's server, written for this repository (a game's server is not rebuilt):
// one UDP socket speaking the project's own framing (Common.Game.Net: a 64-bit session key, then
// a Protocol.C2GS / GS2C message), and the matches the lobby stand-in puts its players into. Each
// match runs the project's own rules (Match.cs); this file only routes datagrams and ticks the
// matches at GameState.HZ.
//
// Datagrams with session 0 are pings (Net.SendPing) and get a GS2C.Ping with their timestamp back;
// a session no running match knows gets GS2C.MatchDoesNotExist.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Common;
using Common.Game;
using ES;
using static Common.Game.Protocol;

namespace GameServer
{
	public class Server
	{
		const int MaxPlayers = 10;
		/// <summary>
		/// AFKKick's warning time: a KickMessage is written this long before its kick.
		/// </summary>
		public const float AfkWarningSeconds = 5;

		/// <summary>
		/// Seconds without input before a client is kicked; by default AFKKick's idle time.
		/// </summary>
		public float afkSeconds = 300000;
		/// <summary>
		/// When above 0, the team score that closes a match instead of GameModeTDM's.
		/// </summary>
		public int scoreToWin;
		/// <summary>
		/// Called, outside the server's lock, when a match finishes and when a player is kicked
		/// (user, match, its possessions' health).
		/// </summary>
		public Action<MatchEnd> Finished;
		public Action<ulong, ulong, Table<PossessionHealth>> Kicked;

		public readonly string address;
		/// <summary>
		/// The UDP port, the one bound when 0 was asked for.
		/// </summary>
		public int port { get; private set; }
		readonly string scenesPath;
		readonly float matchSeconds;
		readonly Action<string> log;
		readonly object sync = new object();
		readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		readonly Dictionary<ulong, Player> sessions = new Dictionary<ulong, Player>();
		readonly List<Match> matches = new List<Match>();
		readonly HashSet<ulong> unknownSessions = new HashSet<ulong>();
		readonly HashSet<string> failures = new HashSet<string>();
		readonly List<Action> raised = new List<Action>();
		readonly byte[] buffer = new byte[maxPacketSize], reply = new byte[maxPacketSize];
		ulong nextMatchId = 1;
		Thread thread;
		volatile bool stop;

		/// <summary>
		/// The IL-emitted packers, interpolators and table-set actions of the game's part, and the
		/// protocol version, as the client's start makes them.
		/// </summary>
		public static void Init()
		{
			DataPackerGame.Init();
			InterpolatorGame.Init();
			ILUtilities.Initer.Init();
			Protocol.Init();
			CalculateProtocolVersion();
		}

		/// <param name="scenesPath">the folder of the maps' data (MapData.cs)</param>
		/// <param name="matchSeconds">when above 0, the match length instead of the maps' own</param>
		public Server(string address, int port, string scenesPath, float matchSeconds, Action<string> log)
		{
			this.address = address;
			this.port = port;
			this.scenesPath = scenesPath;
			this.matchSeconds = matchSeconds;
			this.log = log;
		}

		public void Start()
		{
			socket.Bind(new IPEndPoint(IPAddress.Parse(address), port));
			port = ((IPEndPoint)socket.LocalEndPoint).Port;
			thread = new Thread(Run) { IsBackground = true, Name = "game server" };
			thread.Start();
			log($"game server stand-in on udp {address}:{port}; maps in {scenesPath}: {string.Join(", ", Maps())}" + (matchSeconds > 0 ? $"; matches of {matchSeconds} s" : ""));
		}

		public void Stop()
		{
			stop = true;
			thread?.Join();
			socket.Close();
		}

		public string[] Maps()
		{
			return Directory.Exists(scenesPath) ? Directory.GetDirectories(scenesPath).Select(Path.GetFileName).Where(HasMap).OrderBy(m => m).ToArray() : new string[0];
		}

		public bool HasMap(string map)
		{
			return MapData.Exists(scenesPath, map);
		}

		/// <summary>
		/// Puts the user into a match on the map: the match it is still playing (whatever its map),
		/// else one of that map with room that has not finished, else a new one. Its rows
		/// (UserTables) join the match's profiles; items and cards are the lobby's.
		/// </summary>
		public Player Join(string map, ulong userId, UserTables rows, ItemTables items, CardTables cards)
		{
			lock (sync)
			{
				var player = Playing(userId);
				if (player != null)
				{
					// the client comes back (the menu's continue after a leave or a restart) with a new
					// view of the match: it holds nothing the player acknowledged, so all is sent anew
					player.lastStateTime = player.ackProfiles = player.ackPhysics = player.ackItems = player.ackCards = player.ackMatchState = player.ackAchievements = -1;
					return player;
				}
				// not one the user has left
				var match = matches.FirstOrDefault(m => m.map.name == map && !m.Finished && m.players.Count < MaxPlayers && m.players.All(p => p.userId != userId));
				if (match == null)
				{
					match = new Match(this, nextMatchId++, new MapData(scenesPath, map), items, cards, matchSeconds);
					matches.Add(match);
					var settings = match.gamestate.matchState.matchSettings.GetCopy(1);
					log($"match {match.id} ({map}) created: {settings.mimimumAvatarsToStart} avatars to start, freeze {settings.freezeDuration} s, match {settings.matchDuration} s");
				}
				ulong key;
				do
					key = (ulong)Random.Shared.NextInt64(1, long.MaxValue);
				while (sessions.ContainsKey(key));
				player = match.Add(userId, key, rows);
				sessions[key] = player;
				log($"match {match.id} ({map}): user {userId} joins, session {key}");
				return player;
			}
		}

		/// <summary>
		/// The match the user plays in while it runs, 0 if none.
		/// </summary>
		public ulong MatchOf(ulong userId)
		{
			lock (sync)
				return Playing(userId)?.match.id ?? 0;
		}

		Player Playing(ulong userId)
		{
			return sessions.Values.FirstOrDefault(p => p.userId == userId && !p.match.Finished && !p.left);
		}

		/// <summary>
		/// Takes the user out of the match it plays in while it runs (its session then gets
		/// MatchDoesNotExist); returns the health of its possessions after the match's
		/// deterioration, or null when it plays in none.
		/// </summary>
		public Table<PossessionHealth> Leave(ulong userId)
		{
			lock (sync)
			{
				var player = Playing(userId);
				return player?.match.Remove(player, "left");
			}
		}

		internal void Forget(Player player)
		{
			sessions.Remove(player.sessionKey);
		}

		// runs after the ticks, outside the lock
		internal void Raise(Action action)
		{
			raised.Add(action);
		}

		internal void Log(string line)
		{
			log(line);
		}

		internal void Send(byte[] data, int length, IPEndPoint to)
		{
			try
			{
				socket.SendTo(data, length, SocketFlags.None, to);
			}
			catch (SocketException e)
			{
				log($"sending {length} bytes to {to} failed: {e.SocketErrorCode}");
			}
		}

		// datagrams as they come, the matches' ticks at GameState.HZ
		void Run()
		{
			var clock = Stopwatch.StartNew();
			double next = 0;
			Action[] events;
			while (!stop)
			{
				double wait = next - clock.Elapsed.TotalMilliseconds;
				if (wait > 0)
				{
					if (socket.Poll((int)(wait * 1000), SelectMode.SelectRead))
						lock (sync)
							while (socket.Available > 0)
								Receive();
					continue;
				}
				next = Math.Max(next + GameState.TickDurationMs, clock.Elapsed.TotalMilliseconds - 500);
				lock (sync)
				{
					foreach (var match in matches)
					{
						try
						{
							match.Tick();
						}
						catch (Exception e)
						{
							if (failures.Add(match.id + e.Message))
								log($"match {match.id}: tick failed: {e}");
						}
					}
					foreach (var over in matches.Where(m => m.Over).ToList())
					{
						matches.Remove(over);
						foreach (var player in over.players)
							sessions.Remove(player.sessionKey);
						log($"match {over.id} ({over.map.name}) over");
					}
					events = raised.ToArray();
					raised.Clear();
				}
				foreach (var action in events)
				{
					try
					{
						action();
					}
					catch (Exception e)
					{
						log("after a tick: " + e);
					}
				}
			}
		}

		void Receive()
		{
			EndPoint from = new IPEndPoint(IPAddress.Any, 0);
			int size;
			try
			{
				size = socket.ReceiveFrom(buffer, ref from);
			}
			catch (SocketException)
			{
				return; // a port unreachable for an earlier send
			}
			try
			{
				Handle(size, (IPEndPoint)from);
			}
			catch (Exception e)
			{
				log($"datagram of {size} bytes from {from}: {e.Message}");
			}
		}

		void Handle(int size, IPEndPoint from)
		{
			var packer = new BitPacker(buffer, 0, size);
			ulong session = packer.UnpackUInt64(64);
			var kind = (MessageKind)packer.UnpackByte(8);
			packer.Reset(buffer, 0, size);
			if (session == 0)
			{
				if (kind != MessageKind.Ping)
					return;
				var ping = new C2GS.Ping();
				C2GS.Unpack(ping, packer);
				Reply(0, new GS2C.Ping { timestamp = ping.timestamp }, from);
				log($"ping from {from} answered");
				return;
			}
			if (!sessions.TryGetValue(session, out var player) || player.match.Over)
			{
				Reply(session, new GS2C.MatchDoesNotExist(), from);
				if (unknownSessions.Add(session))
					log($"{kind} from {from} with session {session}, which no match holds: MatchDoesNotExist");
				return;
			}
			player.endPoint = from;
			player.packetsReceived++;
			var match = player.match;
			switch (kind)
			{
				case MessageKind.Hello:
					var hello = new C2GS.Hello();
					C2GS.Unpack(hello, packer);
					match.Hello(player, hello);
					break;
				case MessageKind.Acknowledge:
					var ack = new C2GS.Acknowledge();
					C2GS.Unpack(ack, packer);
					match.Acknowledge(player, ack);
					break;
				case MessageKind.Command:
					var command = new C2GS.Command();
					C2GS.Unpack(command, packer);
					match.Command(player, command, packer);
					break;
			}
		}

		void Reply(ulong session, GS2C.Message message, IPEndPoint to)
		{
			var packer = new BitPacker(reply);
			packer.PackUInt64(session, 64);
			message.Pack(packer);
			Send(reply, packer.Length, to);
		}
	}
}
