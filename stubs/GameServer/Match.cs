// Stand-in for the game's server, written for this repository: one match. Its rules are the
// project's own: a GameState (CommonGame) with the ProcessorFlags.Server processors, the
// physics processors of its PhyBepuScene, GameModeTDM and the NPC code of GameServer.NPC, built as
// tests/CommonGame/GameStateTests.cs builds a server match. This file only feeds it the clients'
// commands and sends each client what GameMatchBase receives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using BEPUutilities;
using Common;
using Common.Debug;
using Common.Game;
using Common.Game.Input;
using Common.Game.Physics;
using ES;
using static Common.Game.Protocol;

namespace GameServer
{
	/// <summary>
	/// A player the lobby put into a match: its session, the client row it gets on Hello, the
	/// versions it has acknowledged, and its commands by tick.
	/// </summary>
	public class Player
	{
		public readonly ulong userId, sessionKey;
		public readonly Match match;
		public ulong clientId;
		internal IPEndPoint endPoint;
		internal int ackProfiles = -1, ackPhysics = -1, ackItems = -1, ackCards = -1, ackMatchState = -1, ackAchievements = -1;
		internal int lastStateTime = -1, lastCommandTime, lateCommands;
		internal uint packetsSent, packetsReceived, lerpTime;
		internal bool resultAcknowledged;
		internal Buttons prevButtons;
		/// <summary>
		/// Out of the match: it left or was kicked. Its client row stays for the results.
		/// </summary>
		internal bool left;
		// the tick of its last command with input (a button, a move, a turn), and whether its
		// KickMessage is written
		internal int lastInput;
		internal bool kickWritten;
		float inputYaw, inputPitch;
		readonly Commands.Command[] commands = new Commands.Command[64], received = new Commands.Command[64];
		Commands.Command last;
		bool hasCommand;

		internal Player(Match match, ulong userId, ulong sessionKey)
		{
			this.match = match;
			this.userId = userId;
			this.sessionKey = sessionKey;
		}

		/// <summary>
		/// Keeps the commands of a C2GS.Command by their tick; those for ticks already run are
		/// counted late.
		/// </summary>
		internal void Receive(C2GS.Command msg, BitPacker packer, int now)
		{
			Commands.Unpack(received, (int)msg.length, msg.localTime, packer);
			for (int i = 0; i < msg.length; i++)
			{
				var c = received[i];
				if (c.time == 0 || commands[c.time & 63].time == c.time)
					continue;
				if (c.time <= now)
				{
					lateCommands++;
					continue;
				}
				c.client = clientId;
				if (c.buttons != 0 || c.moveVector != Vector2.Zero || c.yaw != inputYaw || c.pitch != inputPitch)
					lastInput = Math.Max(lastInput, c.time);
				(inputYaw, inputPitch) = (c.yaw, c.pitch);
				commands[c.time & 63] = c;
			}
			// the client's input has come up to its tick, with or without commands in it (it has
			// none while it has no avatar)
			lastCommandTime = Math.Max(lastCommandTime, msg.localTime);
			lastStateTime = Math.Max(lastStateTime, msg.lastStateTime);
			lerpTime = msg.lerpTime;
		}

		/// <summary>
		/// The command for the tick: the one received for it, else the last one again (a held
		/// button or stick stays held), none before the first.
		/// </summary>
		internal bool Command(int time, out Commands.Command command)
		{
			if (commands[time & 63].time == time)
			{
				last = commands[time & 63];
				hasCommand = true;
			}
			command = last;
			command.observeTime = time - (last.time - last.observeTime);
			command.time = time;
			command.client = clientId;
			return hasCommand;
		}
	}

	/// <summary>
	/// What the lobby is told when a match finishes: the teams' scores and, for each player still
	/// in it, its team, its total score, its achievements by name and its possessions' health.
	/// </summary>
	public class MatchEnd
	{
		public ulong matchId;
		public string map;
		public int score1, score2;
		public readonly List<PlayerEnd> players = new List<PlayerEnd>();
	}

	public class PlayerEnd
	{
		public ulong userId, team;
		public ClientScore score;
		public Dictionary<string, int> achievements;
		public Table<PossessionHealth> health;
	}

	public class Match
	{
		const int ResultTicks = 10 * GameState.HZ;

		public readonly ulong id;
		public readonly MapData map;
		public readonly List<Player> players = new List<Player>();
		public readonly GameState gamestate;
		readonly Server server;
		readonly Monitor monitor = new Monitor();
		readonly QueryExecutor queryExecutor = new QueryExecutor(null);
		readonly PhyBoss phyBoss;
		readonly PhyBepuScene phyScene;
		readonly Processors<GameState> processors;
		readonly GameModeTDM gameMode;
		readonly TablePacker tablePacker = new TablePacker();
		readonly Compressor.RLE0 compressor = new Compressor.RLE0();
		readonly byte[] raw = new byte[1 << 20], compressed = new byte[1 << 20], datagram = new byte[maxPacketSize];
		readonly Stream<UserTables> profiles;
		readonly Stream<PhyDescTables> physics;
		readonly Stream<ItemTables> items;
		readonly Stream<CardTables> cards;
		readonly Stream<MatchStateTables> matchState;
		readonly Stream<AchievementTables> achievements;
		readonly HistoryTableSet<GameStateTables> states;
		readonly Dictionary<ulong, int> health = new Dictionary<ulong, int>();
		MatchMode mode;
		int ticks, resultTime;

		/// <summary>
		/// Ended: its result has been sent; the server drops it.
		/// </summary>
		public bool Over { get; private set; }
		public bool Finished { get { return resultTime != 0; } }

		internal Match(Server server, ulong id, MapData map, ItemTables items, CardTables cards, float matchSeconds)
		{
			this.server = server;
			this.id = id;
			this.map = map;
			monitor.Init(new Logger());
			phyBoss = new PhyBoss(monitor);
			phyBoss.SetBackend(boss => new PhyBepuBackend(boss));
			phyScene = phyBoss.backend.CreateScene(map.scene);
			phyScene.GeneratePhysicsProcessors(queryExecutor);
			processors = new Processors<GameState>(new Type[] { typeof(GameState), typeof(global::GameServer.NPC.ZombieSpawn) }, new object[] { this, phyScene }, queryExecutor, ProcessorFlags.Server);
			var matchItems = new ItemTables();
			matchItems.Copy(items);
			var matchCards = new CardTables();
			matchCards.Copy(cards);
			gamestate = new GameState(monitor, new TableComparer(), phyBoss.tables, new UserTables(), matchItems, matchCards, new MatchStateTables(), new InputActionTables(), new NavAgentTables(), new AchievementTables(), new AchievementTables());
			gameMode = new GameModeTDM(gamestate, queryExecutor, Restart);
			gamestate.MakeProcessorProduceCardsActions(queryExecutor);

			// the map's rows: spawn zones and points, its match settings, its physics descriptions
			gameMode.InitMatchState(gamestate.matchState);
			gamestate.tables.Merge(map.state);
			gamestate.matchState.Merge(map.matchState);
			gamestate.phyDescTables.Merge(map.physics);
			if (matchSeconds > 0)
			{
				var settings = gamestate.matchState.matchSettings.GetCopy(1);
				settings.matchDuration = matchSeconds;
				gamestate.matchState.matchSettings.AddReplace(1, settings);
			}
			if (server.scoreToWin > 0)
			{
				var scoring = gamestate.matchState.scoringSettings.GetCopy(1);
				scoring.teamScoreToWin = server.scoreToWin;
				gamestate.matchState.scoringSettings.AddReplace(1, scoring);
			}
			gamestate.ProduceCardsActions();

			tablePacker.columnPatcher.items = gamestate.items;
			tablePacker.columnPatcher.cards = gamestate.cards;
			tablePacker.columnPatcher.users = gamestate.profiles;
			var log = monitor.Log;
			profiles = new Stream<UserTables>(gamestate.profiles, 16, log, tablePacker);
			physics = new Stream<PhyDescTables>(gamestate.phyDescTables, 8, log, tablePacker);
			this.items = new Stream<ItemTables>(gamestate.items, 8, log, tablePacker);
			this.cards = new Stream<CardTables>(gamestate.cards, 8, log, tablePacker);
			matchState = new Stream<MatchStateTables>(gamestate.matchState, 32, log, tablePacker);
			achievements = new Stream<AchievementTables>(gamestate.pendingAchievements, 16, log, tablePacker);
			states = new HistoryTableSet<GameStateTables>(64, log, tablePacker);
			// shots are tested against the state their shooter saw
			phyScene.stateHistory = states.Get;
		}

		[ProcessorMaker(ProcessorName.ProduceInputActions)]
		public Action<GameState> MakeProduceInputActions(QueryExecutor queryExecutor)
		{
			var produceInput = GameState.MakeProducerInputActions(queryExecutor);
			var clearInput = GameState.MakeProcessorClearActions(queryExecutor);
			var respawn = GameState.MakeProcessorRespawnCommands(queryExecutor);
			return gs =>
			{
				clearInput(gs);
				foreach (var player in players)
				{
					if (player.clientId == 0 || player.left || !player.Command(gs.Time, out var command))
						continue;
					produceInput(gs, command, player.prevButtons);
					respawn(gs, command);
					player.prevButtons = command.buttons;
				}
			};
		}

		internal Player Add(ulong userId, ulong sessionKey, UserTables rows)
		{
			var player = new Player(this, userId, sessionKey);
			players.Add(player);
			gamestate.profiles.Merge(rows);
			return player;
		}

		/// <summary>
		/// The first Hello of a player makes its Client row, in the team with fewer players, as
		/// the client finds itself by its user.
		/// </summary>
		internal void Hello(Player player, C2GS.Hello hello)
		{
			if (player.clientId != 0)
				return;
			if (hello.version != Protocol.Version)
			{
				server.Log($"match {id}: Hello from user {player.userId} with protocol version {hello.version}, this server has {Protocol.Version}: ignored");
				return;
			}
			ulong clientId = 1;
			while (gamestate.tables.client.Exists(clientId))
				clientId++;
			ulong team = players.Count(p => p.clientId != 0 && gamestate.tables.client.GetCopy(p.clientId).team == 1) <= players.Count(p => p.clientId != 0 && gamestate.tables.client.GetCopy(p.clientId).team == 2) ? 1ul : 2ul;
			player.clientId = clientId;
			player.lastInput = gamestate.Time;
			gamestate.tables.client.Add(clientId, new Client { user = player.userId, team = team, mask = 1 << (int)clientId });
			foreach (var score in new[] { gamestate.matchState.liveScore, gamestate.matchState.totalScore, gamestate.matchState.bestScore })
				score.AddReplace(clientId);
			gamestate.matchState.clientMetaData.AddReplace(clientId);
			gameMode.AddClient(gamestate.matchState, clientId);
			server.Log($"match {id} ({map.name}): Hello from user {player.userId} at {player.endPoint} (protocol {hello.version}) -> client {clientId}, team {team}; may respawn at tick {gamestate.tables.allowRespawn.GetCopy(clientId).afterTime}, respawned at {gamestate.tables.allowRespawn.GetCopy(clientId).autoRespawnTime} (now {gamestate.Time})");
		}

		internal void Acknowledge(Player player, C2GS.Acknowledge ack)
		{
			bool synced = Synced(player);
			player.lastStateTime = Math.Max(player.lastStateTime, ack.lastStateTime);
			player.ackProfiles = ack.profileVersion;
			player.ackPhysics = ack.physicsVersion;
			player.ackItems = ack.itemsVersion;
			player.ackCards = ack.cardsVersion;
			player.ackMatchState = ack.matchResultVersion;
			player.ackAchievements = ack.achievementVersion;
			if (Finished)
				player.resultAcknowledged = true;
			if (!synced && Synced(player))
				server.Log($"match {id}: client {player.clientId} holds profiles {ack.profileVersion}, physics {ack.physicsVersion}, items {ack.itemsVersion}, cards {ack.cardsVersion}, match state {ack.matchResultVersion}; full states follow");
		}

		internal void Command(Player player, C2GS.Command command, BitPacker packer)
		{
			player.Receive(command, packer, gamestate.Time);
			if (player.clientId != 0)
				gamestate.tables.connectionRating.AddReplace(player.clientId, new ConnectionRating { rating = Math.Clamp(gamestate.Time - command.lastStateTime, 0, 255), lerpTime = player.lerpTime });
		}

		// the client has the physics, items and cards of the match, and some profiles and match
		// state: the full states can follow. (Its acknowledged profiles are those of the state it
		// shows, so a newer version it has received is acknowledged only when a state refers to
		// it: the states refer to the newest, which the client holds once its Profiles came.)
		bool Synced(Player player)
		{
			return player.ackProfiles > 1 && player.ackPhysics == physics.Version && player.ackItems == items.Version && player.ackCards == cards.Version && player.ackMatchState > 1;
		}

		/// <summary>
		/// One tick at GameState.HZ: the match mode, the processors (not while frozen), then what
		/// each client lacks.
		/// </summary>
		internal void Tick()
		{
			ticks++;
			if (Finished)
			{
				SendResults();
				return;
			}
			gamestate.StartTick();
			monitor.time = gamestate.Time;
			gameMode.UpdateMatch(gamestate.matchState);
			if (!gameMode.IsFrozen(gamestate.matchState))
				gamestate.RunProcessors(processors.actions, name => { }, () => { });
			bool over = gameMode.isMatchOver(gamestate);
			if (over)
			{
				gameMode.FinishGameplay(gamestate.matchState);
				End();
			}
			else
				Kicks();
			Observe();

			int now = gamestate.Time;
			profiles.Update(now, raw);
			physics.Update(now, raw);
			items.Update(now, raw);
			cards.Update(now, raw);
			matchState.Update(now, raw);
			achievements.Update(now, raw);
			gamestate.tables.Version = now;
			states.PushRecordCopy(gamestate.tables);

			if (over)
			{
				resultTime = ticks;
				SendResults();
				return;
			}
			foreach (var player in players.Where(p => p.clientId != 0 && p.endPoint != null && !p.left))
			{
				// the client acknowledges the match state only with its other sets: a Profiles
				// now and then brings an acknowledgement while a newer match state is unacknowledged
				Send(player, profiles, player.ackProfiles, new GS2C.Profiles(), ticks % 15 == 0 && player.ackMatchState != matchState.Version);
				Send(player, physics, player.ackPhysics, new GS2C.PhysicsDesc(), false);
				Send(player, items, player.ackItems, new GS2C.Items(), false);
				Send(player, cards, player.ackCards, new GS2C.Cards(), false);
				Send(player, matchState, player.ackMatchState, new GS2C.MatchState(), false);
				Send(player, achievements, player.ackAchievements, new GS2C.PendingAchievements(), false);
				if (Synced(player))
					SendFullState(player);
			}
		}

		/// <summary>
		/// Takes the player out of the match (it left, or was kicked): GameModeTDM.RemoveClient,
		/// its avatar destroyed and no respawn; its Client row stays for the results. Returns the
		/// health of its possessions after the match's deterioration.
		/// </summary>
		internal Table<PossessionHealth> Remove(Player player, string why)
		{
			player.left = true;
			if (player.clientId != 0)
			{
				gameMode.RemoveClient(gamestate.matchState, player.clientId);
				gamestate.tables.allowRespawn.Delete(player.clientId);
				for (int i = 0; i < gamestate.tables.avatar.count; i++)
					if (gamestate.tables.avatar.data[i].client == player.clientId)
						gamestate.tables.destroyAvatar.AddReplace(gamestate.tables.avatar.ids[i]);
			}
			server.Forget(player);
			var health = Health(player.userId);
			server.Log($"match {id}: user {player.userId} (client {player.clientId}) {why}; possessions' health {Describe(health)}");
			return health;
		}

		/// <summary>
		/// The health of the user's possessions after the match: the profile's health (100 without
		/// a row) less the PossessionDeterioration the match gave it (GameState's deaths in
		/// gameplay), not below 0.
		/// </summary>
		Table<PossessionHealth> Health(ulong userId)
		{
			var health = new Table<PossessionHealth>();
			var possessions = gamestate.profiles.possession;
			for (int i = 0; i < possessions.count; i++)
			{
				ulong possession = possessions.ids[i];
				var row = new PossessionHealth { health = 100 };
				var deterioration = new PossessionDeterioration();
				bool has = gamestate.profiles.possessionHealth.TryGetCopy(possession, ref row);
				if (possessions.data[i].account != userId || !(gamestate.tables.possessionDeterioration.TryGetCopy(possession, ref deterioration) || has))
					continue;
				row.health = Math.Max(0, row.health - deterioration.deterioration);
				health.Add(possession, row);
			}
			return health;
		}

		/// <summary>
		/// A client whose commands carried no input for the server's AFK time gets its KickMessage
		/// row AFKKick's warning time ahead; GameState.DeleteKicks marks it in kick at that time,
		/// and the player is kicked.
		/// </summary>
		void Kicks()
		{
			int afk = ToTicksExtension.ToTicks(server.afkSeconds), warning = ToTicksExtension.ToTicks(Server.AfkWarningSeconds);
			foreach (var player in players.Where(p => p.clientId != 0 && !p.left).ToList())
			{
				if (!player.kickWritten && gamestate.Time - player.lastInput >= afk - warning)
				{
					player.kickWritten = true;
					gamestate.tables.kickMessage.AddReplace(player.clientId, new KickMessage { time = player.lastInput + afk });
					server.Log($"match {id}: client {player.clientId} (user {player.userId}) without input since tick {player.lastInput}: KickMessage for tick {player.lastInput + afk}");
				}
				else if (gamestate.tables.kick.Exists(player.clientId))
				{
					var health = Remove(player, "kicked for being idle");
					server.Raise(() => server.Kicked?.Invoke(player.userId, id, health));
				}
			}
		}

		/// <summary>
		/// The match has finished: each player's possessions get their health after the match
		/// (the MatchResult carries it), and the lobby is told the result.
		/// </summary>
		void End()
		{
			var end = new MatchEnd { matchId = id, map = map.name, score1 = TeamScore(1), score2 = TeamScore(2) };
			foreach (var player in players.Where(p => p.clientId != 0 && !p.left))
			{
				var health = Health(player.userId);
				for (int i = 0; i < health.count; i++)
					gamestate.profiles.possessionHealth.AddReplace(health.ids[i], health.data[i]);
				var score = new ClientScore();
				gamestate.matchState.totalScore.TryGetCopy(player.clientId, ref score);
				end.players.Add(new PlayerEnd { userId = player.userId, team = gamestate.tables.client.GetCopy(player.clientId).team, score = score, achievements = Achievements(player.clientId), health = health });
			}
			server.Log($"match {id} ({map.name}) finished {end.score1}:{end.score2}; " + string.Join("; ", end.players.Select(p =>
				$"user {p.userId} team {p.team} score {p.score.score} kills {p.score.kills} deaths {p.score.deaths} achievements {string.Join(", ", p.achievements.Select(a => a.Key + " " + a.Value))} health {Describe(p.health)}")));
			server.Raise(() => server.Finished?.Invoke(end));
		}

		int TeamScore(ulong team)
		{
			var score = new TeamScore();
			gamestate.matchState.teamScore.TryGetCopy(team, ref score);
			return score.score;
		}

		// the achievements of the client by the name of their table in AchievementTables: those
		// granted, and those still pending at the end (as MakeProcessorForceGrantAchievement would
		// grant them)
		Dictionary<string, int> Achievements(ulong client)
		{
			var counts = new Dictionary<string, int>();
			foreach (var set in new[] { gamestate.grantedAchievements, gamestate.pendingAchievements })
				set.ForTableFields(field =>
				{
					var table = (ITable)field.GetValue(set);
					if (table == set.awardedClient)
						return;
					var ids = (ulong[])table.GetType().GetField("ids").GetValue(table);
					for (int i = 0; i < table.Count; i++)
						if (set.awardedClient.Exists(ids[i]) && set.awardedClient.GetCopy(ids[i]).client == client)
							counts[field.Name] = counts.GetValueOrDefault(field.Name) + 1;
				});
			return counts;
		}

		static string Describe(Table<PossessionHealth> health)
		{
			return health.count == 0 ? "none" : string.Join(", ", Enumerable.Range(0, health.count).Select(i => $"{health.ids[i]}: {health.data[i].health}"));
		}

		// the warmup's scores are dropped when the gameplay starts
		void Restart()
		{
			var ms = gamestate.matchState;
			foreach (var scores in new[] { ms.liveScore, ms.totalScore, ms.bestScore })
				for (int i = 0; i < scores.count; i++)
					scores.data[i] = default(ClientScore);
			for (int i = 0; i < ms.teamScore.count; i++)
				ms.teamScore.data[i] = default(TeamScore);
		}

		void Send<T>(Player player, Stream<T> stream, int acked, GS2C.Message msg, bool force) where T : TableSet<T>, new()
		{
			if (acked == stream.Version && !force)
				return;
			var packer = new BitPacker(raw);
			msg.ackVersion = stream.PackDiff(acked, packer);
			msg.tablesVersion = stream.Version;
			SendFragments(player, msg, packer.Length);
		}

		// the state of this tick against the last one the client holds, or whole
		void SendFullState(Player player)
		{
			int now = gamestate.Time;
			int from = player.lastStateTime > 1 && states.Exists(player.lastStateTime) ? player.lastStateTime : -1;
			var packer = new BitPacker(raw);
			states.PackDiff(from, now, packer);
			var msg = new GS2C.FullState
			{
				ackVersion = from,
				tablesVersion = now,
				gameTime = now,
				lastAcceptedCommandTime = player.lastCommandTime,
				lateCommandsCount = player.lateCommands,
				profilesVersion = profiles.Version,
			};
			SendFragments(player, msg, packer.Length);
		}

		// the final match state and the possessions' health, until each client has acknowledged
		void SendResults()
		{
			if (ticks - resultTime > ResultTicks || players.All(p => p.resultAcknowledged || p.endPoint == null || p.left))
			{
				Over = true;
				return;
			}
			var packer = new BitPacker(raw);
			TableSetPacker.PackFull(gamestate.matchState, packer);
			TablePacker.PackFull(gamestate.profiles.possessionHealth, packer);
			int length = packer.Length;
			foreach (var player in players.Where(p => p.endPoint != null && !p.resultAcknowledged && !p.left))
				SendFragments(player, new GS2C.MatchResult { ackVersion = -1, tablesVersion = gamestate.Time }, length);
		}

		/// <summary>
		/// The payload in raw, as FragmentCollector and GameMatchBase.Decompress read it: its
		/// length in 16 bits and its RLE0 compression, cut into fragments of tableFragmentSize
		/// bytes, the last one led by its own length in 16 bits.
		/// </summary>
		void SendFragments(Player player, GS2C.Message msg, int length)
		{
			var packer = new BitPacker(compressed);
			packer.PackUInt32((uint)length, 16);
			compressor.Compress(raw, length, packer);
			int size = packer.Length;
			int total = (size + tableFragmentSize - 1) / tableFragmentSize;
			if (length > ushort.MaxValue || total > 50)
			{
				server.Log($"match {id}: {msg.Kind} of {length} bytes does not fit the client's fragments");
				return;
			}
			for (int fragment = 0; fragment < total; fragment++)
			{
				msg.fragment = (byte)fragment;
				msg.totalFragments = (byte)total;
				msg.packetsSent = ++player.packetsSent;
				msg.packetsReceived = player.packetsReceived;
				var datagramPacker = new BitPacker(datagram);
				datagramPacker.PackUInt64(player.sessionKey, 64);
				msg.Pack(datagramPacker);
				int part = Math.Min(tableFragmentSize, size - fragment * tableFragmentSize);
				if (fragment == total - 1)
					datagramPacker.PackUInt32((uint)part, 16);
				datagramPacker.PackBlock(compressed, fragment * tableFragmentSize, part);
				server.Send(datagram, datagramPacker.Length, player.endPoint);
			}
		}

		// lines for what happens: the match mode, avatars and zombies spawning, taking damage and
		// dying
		void Observe()
		{
			var ms = gamestate.matchState.matchState.GetCopy(1);
			if (ms.matchMode != mode)
			{
				mode = ms.matchMode;
				var teams = string.Join(", ", Enumerable.Range(0, gamestate.matchState.teamScore.count).Select(i => $"team {gamestate.matchState.teamScore.ids[i]} {gamestate.matchState.teamScore.data[i].score}"));
				server.Log($"match {id}: {mode} at tick {gamestate.Time}" + (mode == MatchMode.Finished ? "; " + teams : mode == MatchMode.Warmup ? "" : $", until tick {ms.matchModeSwitchTime}"));
			}
			var tables = gamestate.tables;
			for (int i = 0; i < tables.health.count; i++)
			{
				ulong entity = tables.health.ids[i];
				var hp = tables.health.data[i].hp;
				var what = tables.avatar.Exists(entity) ? $"avatar {entity} of client {tables.avatar.GetCopy(entity).client} (team {tables.avatar.GetCopy(entity).team})" : tables.zombie.Exists(entity) ? $"zombie {entity}" : null;
				if (what == null)
					continue;
				if (!health.TryGetValue(entity, out var before))
					server.Log($"match {id}: {what} spawned at {Position(entity)}, health {hp}");
				else if (hp < before)
					server.Log($"match {id}: {what} health {before} -> {hp}");
				health[entity] = hp;
			}
			foreach (var gone in health.Keys.Where(e => !tables.avatar.Exists(e) && !tables.zombie.Exists(e)).ToList())
			{
				health.Remove(gone);
				server.Log($"match {id}: {gone} died");
			}
			if (ticks % (10 * GameState.HZ) == 0)
				for (int i = 0; i < tables.avatar.count; i++)
					server.Log($"match {id} tick {gamestate.Time}: avatar {tables.avatar.ids[i]} of client {tables.avatar.data[i].client} at {Position(tables.avatar.ids[i])}, health {tables.health.GetCopy(tables.avatar.ids[i]).hp}");
		}

		string Position(ulong avatar)
		{
			var p = gamestate.tables.transformation.GetCopy(avatar).position;
			return $"({p.X:0.00}, {p.Y:0.00}, {p.Z:0.00})";
		}

		/// <summary>
		/// One table set as the server sends it: the live set, and its versions so far (a new one,
		/// numbered by the tick, whenever its rows changed) to diff against.
		/// </summary>
		sealed class Stream<T> where T : TableSet<T>, new()
		{
			readonly T live;
			readonly HistoryTableSet<T> history;
			byte[] last = new byte[0];

			public Stream(T live, int size, ILogger log, TablePacker packer)
			{
				this.live = live;
				history = new HistoryTableSet<T>(size, log, packer);
			}

			public int Version { get { return live.Version; } }

			public void Update(int time, byte[] scratch)
			{
				var packer = new BitPacker(scratch);
				TableSetPacker.PackFull(live, packer);
				if (scratch.AsSpan(0, packer.Length).SequenceEqual(last))
					return;
				last = scratch.AsSpan(0, packer.Length).ToArray();
				live.Version = time;
				history.PushRecordCopy(live);
			}

			// the diff from the version the client holds, or the whole set when that one is gone;
			// returns the version it is against
			public int PackDiff(int acked, BitPacker packer)
			{
				int from = acked > 1 && history.Exists(acked) ? acked : -1;
				history.PackDiff(from, live.Version, packer);
				return from;
			}
		}
	}
}
