/*
 * Tests of LobbyNet's login and name change against a LobbyPeer on a loopback port. Each test
 * starts a fresh client with Client.Start and pumps frames through Client.RunUntil until a
 * callback or property shows that the reply has been handled. The peer answers each request with
 * that request's messageId, which is how the client pairs the reply with its waiting callback. The
 * Unity collection runs these tests one at a time.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Common.Lobby.Protocol;
using GameClient;
using Xunit;

namespace Tests.GameClient
{
	// LobbyNet's login coroutine, started on SingletonManager as LoginManager starts it, against a
	// lobby on loopback that reads and answers LobbyClient's frames
	[Collection("Unity")]
	public class LobbyNetTests
	{
		[Fact]
		public void LoginGoesThroughLobbyClientAndTheCallbackGetsTheReply()
		{
			using var lobby = new LobbyPeer();
			var net = Client.Start(lobby.Port);
			ulong signedIn = 0;
			// SendLoginData runs as a coroutine on SingletonManager, so it advances only while
			// RunUntil runs frames.
			SingletonManager.Instance.StartCoroutine(net.SendLoginData(Client.Guest(), id => signedIn = id, () => { }));

			var auth = lobby.Receive<C2L.Authorization>();
			Assert.Equal(("1", "secret"), (auth.id, auth.key));
			lobby.Reply(new L2C.AuthorizationResult { messageId = auth.messageId, result = L2C.TransactionResult.Result.Success, userId = 7, restoreSessionKey = 99 });
			// signedIn serves as the not-yet marker because 0 is never the user id sent here.
			Client.RunUntil(() => signedIn != 0);
			Assert.Equal(7ul, signedIn);
			Assert.Equal(7ul, net.CurrentProfile.UserId);
			Assert.Equal(99, net.RestoreSessionKey);

			// then the login asks the server's clock
			var time = lobby.Receive<C2L.GetServerTime>();
			// The lobby clock is set one hour behind, so the client should record a difference of
			// about 60 minutes.
			lobby.Reply(new L2C.GetServerTimeResult { messageId = time.messageId, dateTime = DateTime.Now.AddHours(-1) });
			Client.RunUntil(() => net.ClientServerTimeDiff != TimeSpan.Zero);
			// The tolerance covers the time between DateTime.Now here and the client's own
			// reading.
			Assert.InRange(net.ClientServerTimeDiff.TotalMinutes, 59.9, 60.1);
		}

		[Fact]
		public void RejectedLoginCallsOnlyOnError()
		{
			using var lobby = new LobbyPeer();
			var net = Client.Start(lobby.Port);
			var outcome = "";
			// The callbacks append instead of assigning, so a call to both would show up as a
			// combined string.
			SingletonManager.Instance.StartCoroutine(net.SendLoginData(Client.Guest(), id => outcome += "success", () => outcome += "error"));

			var auth = lobby.Receive<C2L.Authorization>();
			// A Failure result carrying a user id must still leave CurrentProfile null.
			lobby.Reply(new L2C.AuthorizationResult { messageId = auth.messageId, result = L2C.TransactionResult.Result.Failure, userId = 7 });
			Client.RunUntil(() => outcome != "");
			Assert.Equal("error", outcome);
			Assert.Null(net.CurrentProfile);
		}

		// NameChangeView's Change: SetName, and on Success the profile again, whose account gives the
		// name the top panel shows
		[Fact]
		public void NameChangeAnsweredSuccessShowsTheNameOfTheNewProfile()
		{
			using var lobby = new LobbyPeer();
			var net = Client.Start(lobby.Port);
			Client.SignIn(lobby, 7);
			var result = L2C.TransactionResult.Result.Failure;
			// On the SetName reply the callback asks for the profile again, which is the second
			// request the lobby answers below.
			net.SetName("Alice", r => { result = r; net.RequestProfile(null); });

			var setName = lobby.Receive<C2L.SetName>();
			Assert.Equal("Alice", setName.name);
			lobby.Reply(new L2C.SetNameResult { messageId = setName.messageId, result = L2C.TransactionResult.Result.Success });
			var profile = new Common.UserTables();
			profile.account.Add(7, new Common.Account { login = "Alice", avatarUrl = "" });
			lobby.Reply(new L2C.GetProfileResult { messageId = lobby.Receive<C2L.GetProfile>().messageId, result = L2C.TransactionResult.Result.Success, userTables = profile });
			// The account row for user 7 appears only once the GetProfile reply has been applied
			// to Users.
			Client.RunUntil(() => net.Users.account.Exists(7));
			Assert.Equal((L2C.TransactionResult.Result.Success, "Alice"), (result, net.CurrentProfile.PlayerName));
		}

		// LoginManager shows its reconnect window on !Connected && !Connecting
		[Fact]
		public void UnreachableLobbyLeavesItNeitherConnectedNorConnecting()
		{
			var closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			var port = ((IPEndPoint)closed.LocalEndpoint).Port;
			// The port is released before connecting, so the connection attempt to it fails.
			closed.Stop();
			var net = Client.Start(port);
			SingletonManager.Instance.StartCoroutine(net.SendLoginData(Client.Guest(), id => { }, () => { }));

			// RunUntil fails after 10 seconds if Connecting never clears.
			Client.RunUntil(() => !net.Connecting);
			Assert.False(net.Connected);
			Assert.False(net.LobbyClientCreated);
		}
	}
}
