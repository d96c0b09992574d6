using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BEPUutilities;
using Common;
using Common.Debug;
using Common.Game;
using Common.Game.Input;
using GameClient;
using GameClient.Analytics;
using GameClient.Loaders;
using GameClient.Managers.Game;
using GameClient.Network;
using GameClient.Player;
using Tests.CommonGame;
using Xunit;

namespace Tests.GameClient
{
	// two clients in one match of the game server stand-in over loopback: each a GameMatchWorker
	// started as GameMatch.Start starts it (SceneLoader's physics bytes of the map, the lobby's
	// items and cards, its own Net set to the server by the ToBattle answer), its Net updated on the
	// "main thread" as Singleton.Update does, its input handed over under the worker's lock as
	// GameMatch.Sync does. The catalog is GameStateTests'; the map is arena, whose spawn zones face
	// each other across an open middle.
	public sealed class MatchFixture : IDisposable
	{
		public readonly GameServer.Server server;
		public readonly GameMatchWorker[] workers;
		readonly Net[] nets;
		readonly Thread[] threads;
		readonly Thread pump;
		volatile bool stop;

		public MatchFixture() : this(2, 0) { }

		// that many clients, in a match that long (0: the map's length)
		internal MatchFixture(int clients, int matchSeconds)
		{
			(workers, nets, threads) = (new GameMatchWorker[clients], new Net[clients], new Thread[clients]);
			Startup.Run();
			var scenes = Path.Combine(AppContext.BaseDirectory, "scenes");
			var items = new ItemTables();
			var cards = new CardTables();
			GameStateTests.Catalog(items, cards);
			new ClientMonitor();
			ClientAnalytics.instance = new ClientAnalytics(ClientMonitor.logger);
			var lobby = new LobbyNet();
			lobby.Items.Copy(items);
			lobby.Cards.Copy(cards);

			server = new GameServer.Server("127.0.0.1", 0, scenes, matchSeconds, line => { });
			server.Start();
			for (int i = 0; i < clients; i++)
			{
				var rows = new UserTables();
				var user = GameStateTests.Profile(rows, (ulong)i + 1);
				var player = server.Join("arena", user, rows, items, cards);
				nets[i] = new Net { log = new Logger() };
				nets[i].Start();
				nets[i].SetServer("127.0.0.1:" + server.port, player.sessionKey, user, player.match.id);
				SceneLoader.ScenePhysics = File.ReadAllBytes(Path.Combine(scenes, "arena", "arena.bepu.bytes"));
				workers[i] = new GameMatchWorker(nets[i], new MatchMonitor());
				workers[i].Start();
				threads[i] = new Thread(workers[i].ProcessMatch) { IsBackground = true };
				threads[i].Start();
			}
			pump = new Thread(() =>
			{
				while (!stop)
				{
					foreach (var net in nets)
						net.Update();
					// as the HUD's StartMatch does until the client has its avatar
					foreach (var worker in workers)
						lock (worker.LockObject)
							worker.localInput.respawn |= worker.localAvatarID == 0;
					Thread.Sleep(5);
				}
			}) { IsBackground = true };
			pump.Start();

			// each avatar comes when its client's respawn is allowed (3 s after Hello, long before the
			// server would respawn it by itself); the first avatar ends the warmup, 3 s of freeze
			// follow
			WaitFor(() => Enumerable.Range(0, clients).All(i => Read(i, w => w.localAvatarID != 0 && w.gamestate.matchState.matchState.GetCopy(1).matchMode == MatchMode.Gameplay)), 12);
			// and each client's state holds all avatars
			var avatars = Enumerable.Range(0, clients).Select(i => Read(i, w => w.localAvatarID)).ToArray();
			WaitFor(() => Enumerable.Range(0, clients).All(i => Read(i, w => avatars.All(a => w.gamestate.tables.transformation.Exists(a)))), 5);
		}

		public T Read<T>(int client, Func<GameMatchWorker, T> read)
		{
			lock (workers[client].LockObject)
				return read(workers[client]);
		}

		// the input InputController leaves in GameMatch.localInput, handed to the worker
		public void Input(int client, Buttons buttons = 0, Vector2 move = default(Vector2), float yaw = 0, ulong aimedAt = 0)
		{
			lock (workers[client].LockObject)
			{
				var worker = workers[client];
				worker.localInput = new GameMatchBase.LocalInput { localAvatarId = worker.localAvatarID, buttons = buttons, moveVector = move, yaw = yaw, hitMannequinID = aimedAt, hitBoxType = Common.Game.Physics.HitBoxType.Body };
			}
		}

		public Vector3 Position(int client, ulong avatar)
		{
			return Read(client, w => w.gamestate.tables.transformation.GetCopy(avatar).position);
		}

		public void WaitFor(Func<bool> done, double seconds)
		{
			var clock = System.Diagnostics.Stopwatch.StartNew();
			while (!done())
			{
				if (clock.Elapsed.TotalSeconds >= seconds)
					Assert.Fail("timed out; " + string.Join(", ", Enumerable.Range(0, workers.Length).Select(i => Read(i, w => $"client {w.localClientID}: state {w.lastReceivedTime}, time {w.localTime}, avatar {w.localAvatarID}"))));
				Thread.Sleep(20);
			}
		}

		public void Dispose()
		{
			foreach (var worker in workers)
				worker.forceStop = true;
			foreach (var thread in threads)
				thread.Join();
			stop = true;
			pump.Join();
			foreach (var net in nets)
				net.Kill();
			server.Stop();
		}
	}

	[Collection("Unity")]
	public class MatchResultTests
	{
		// a match of 2 s runs out: the game server's MatchResult carries the final match state, and
		// the match's own copy of the worker's state (GameMatch.Sync copies a table set only when its
		// version changed) gets it, as the results screen reads it
		[Fact]
		public void MatchResultReachesTheMatchsCopyOfTheState()
		{
			using var match = new MatchFixture(1, 2);
			var view = new GameState(new MatchMonitor(), new global::ES.TableComparer(), new Common.Game.Physics.PhyDescTables(), new UserTables(), new ItemTables(), new CardTables(), new MatchStateTables(), new InputActionTables(), new NavAgentTables(), new AchievementTables(), null);
			match.WaitFor(() => match.Read(0, w => { view.CopyTables(w.gamestate); return w.matchResultRecieved; }), 10);
			match.Read(0, w => { view.CopyTables(w.gamestate); return 0; });
			Assert.Equal(MatchMode.Finished, view.matchState.matchState.GetCopy(1).matchMode);
		}
	}

	[Collection("Unity")]
	public class MatchTests : IClassFixture<MatchFixture>
	{
		readonly MatchFixture match;

		public MatchTests(MatchFixture match)
		{
			this.match = match;
		}

		// each client has its own avatar, of its own client, in the team the server gave it, turned as
		// its spawn point is
		[Fact]
		public void ClientsJoinAndGetTheirAvatars()
		{
			for (int i = 0; i < 2; i++)
			{
				var (avatar, client, own) = match.Read(i, w => (w.localAvatarID, w.localClientID, w.gamestate.tables.avatar.GetCopy(w.localAvatarID)));
				Assert.NotEqual(0ul, avatar);
				Assert.Equal(client, own.client);
				Assert.Equal((ulong)i + 1001, match.Read(i, w => w.gamestate.tables.client.GetCopy(client).user));
			}
			Assert.NotEqual(match.Read(0, w => w.gamestate.tables.avatar.GetCopy(w.localAvatarID).team), match.Read(1, w => w.gamestate.tables.avatar.GetCopy(w.localAvatarID).team));
			// the second team spawns facing the first, and the first client sees it so
			ulong second = match.Read(1, w => w.localAvatarID);
			Assert.InRange(match.Read(0, w => w.gamestate.tables.transformation.GetCopy(second).rotationAngle), 179, 181);
		}

		// a second of walking moves the avatar as the client predicts it; the other client, which
		// sees only the server's states, sees it arrive at the same place, and the server does not
		// put it back
		[Fact]
		public void CommandMovesTheAvatarAndTheServerAgrees()
		{
			ulong avatar = match.Read(0, w => w.localAvatarID);
			float yaw = match.Read(0, w => w.gamestate.tables.transformation.GetCopy(avatar).rotationAngle);
			var start = match.Position(0, avatar);
			match.Input(0, move: new Vector2(0, 1), yaw: yaw);
			Thread.Sleep(1000);
			match.Input(0, yaw: yaw);
			Thread.Sleep(200);
			Assert.InRange(Vector3.Distance(start, match.Position(0, avatar)), 3, 7);

			match.WaitFor(() => Vector3.Distance(match.Position(1, avatar), start) > 3, 5);
			Thread.Sleep(1000);
			var own = match.Position(0, avatar);
			Assert.True(Vector3.Distance(own, start) > 3, "put back to " + own);
			Assert.True(Vector3.Distance(own, match.Position(1, avatar)) < 0.5f, $"the client has it at {own}, the server at {match.Position(1, avatar)}");
		}

		// the shooter faces the other avatar and fires: the server's state, which both clients get,
		// has the victim's health down
		[Fact]
		public void ShotDamagesTheOtherAvatar()
		{
			ulong shooter = match.Read(0, w => w.localAvatarID), victim = match.Read(1, w => w.localAvatarID);
			var from = match.Position(0, shooter);
			var to = match.Position(0, victim);
			float yaw = (float)(Math.Atan2(to.X - from.X, to.Z - from.Z) * 180 / Math.PI);
			int health = match.Read(1, w => w.gamestate.tables.health.GetCopy(victim).hp);
			match.Input(0, yaw: yaw);
			Thread.Sleep(300);
			match.Input(0, Buttons.Shoot, yaw: yaw, aimedAt: victim);
			Thread.Sleep(150);
			match.Input(0, yaw: yaw);
			match.WaitFor(() => Enumerable.Range(0, 2).All(i => match.Read(i, w => w.gamestate.tables.health.GetCopy(victim).hp) < health), 5);
		}
	}

	[Collection("Unity")]
	public class HudTests
	{
		// the HUD's ammo counts read the local avatar's description, which ComponentManager fills from
		// the ammo row of its current weapon; the state holds the weapons of every avatar, the local
		// one's current weapon here third
		[Fact]
		public void LocalAvatarTakesTheAmmoOfItsCurrentWeapon()
		{
			Startup.Run();
			var gameMatch = (GameMatch)RuntimeHelpers.GetUninitializedObject(typeof(GameMatch));
			gameMatch.gamestate = new GameState(new MatchMonitor(), new global::ES.TableComparer(), new Common.Game.Physics.PhyDescTables(), new UserTables(), new ItemTables(), new CardTables(), new MatchStateTables(), new InputActionTables(), new NavAgentTables(), new AchievementTables(), null);
			for (uint i = 1; i <= 3; i++)
				gameMatch.gamestate.tables.weaponAmmo.Add(i, new WeaponAmmo { ammoInClip = i, ammoInInventory = 10 * i });
			var avatars = (AvatarManager)RuntimeHelpers.GetUninitializedObject(typeof(AvatarManager));
			avatars.handles = new AvatarManager.Handles();
			var local = new UnityEngine.GameObject("LocalAvatar").AddComponent<AvatarDescription>();
			(local.id, local.currentWeapon) = (5, 3);
			typeof(AvatarManager).GetField("firstPersonAvatarDescription", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(avatars, local);
			typeof(GameMatch).GetField("avatarManager", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(gameMatch, avatars);

			new ComponentManager(gameMatch).FrameUpdate();
			Assert.Equal((3u, 30u), (local.weaponAmmo, local.weaponAmmoInInventory));
		}
	}
}
