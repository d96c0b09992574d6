using Common;
using Common.Lobby.Protocol;
using GameClient;
using GameClient.Audio;
using GameClient.Network;
using GameClient.UI.MainMenu;
using UnityEngine;
using Xunit;

namespace Tests.GameClient
{
	// the match's end as LobbyNet meets it, against a lobby on loopback: the results and awards the
	// lobby pushes, and the leave
	[Collection("Unity")]
	public class MatchEndTests
	{
		// soft currency 1, hard currency 2, level 3, experience 4; level_2 and level_3 need level 1
		// with 100 xp and level 2 with 300 xp; match_win gives 200 xp and 50 soft
		const string Catalog = """
			{
			item:[
				{id:1,name:"soft_currency",},
				{id:2,name:"hard_currency",},
				{id:3,name:"level",},
				{id:4,name:"experience",},
			],
			bundle:[
				{id:5,name:"level_2",},
				{id:6,name:"level_3",},
				{id:20,name:"match_win",},
			],
			bundleContent:[
				{id:5,amount:1,bundle:5,item:3,},
				{id:6,amount:1,bundle:6,item:3,},
				{id:20,amount:200,bundle:20,item:4,},
				{id:21,amount:50,bundle:20,item:1,},
			],
			bundleRequirement:[
				{id:1,amount:1,bundle:5,comparisonOperator:1,item:3,},
				{id:2,amount:100,bundle:5,comparisonOperator:0,item:4,},
				{id:3,amount:2,bundle:6,comparisonOperator:1,item:3,},
				{id:4,amount:300,bundle:6,comparisonOperator:0,item:4,},
			],
			price:[
				{id:4,bundle:5,},
				{id:5,bundle:6,},
			],
			category:[
				{id:1,name:"soft_currency",},
				{id:2,name:"hard_currency",},
				{id:3,name:"level",},
				{id:4,name:"experience",},
			],
			categoryMembership:[
				{id:1,category:1,item:1,},
				{id:2,category:2,item:2,},
				{id:3,category:3,item:3,},
				{id:4,category:4,item:4,},
			],
			}
			""";

		// user 1 at level 2 with 150 xp and 1000 soft, and its mp5 (possession 4) at health 90
		static UserTables Player(int level, int xp, int soft)
		{
			var users = new UserTables();
			users.account.Add(1, new Account { login = "Player1", avatarUrl = "" });
			users.possession.Add(1, new Possession { account = 1, item = 1, amount = soft });
			users.possession.Add(3, new Possession { account = 1, item = 3, amount = level });
			users.possession.Add(4, new Possession { account = 1, item = 7, amount = 1 });
			users.possession.Add(5, new Possession { account = 1, item = 4, amount = xp });
			users.possessionHealth.Add(4, new PossessionHealth { health = 90 });
			return users;
		}

		static LobbyNet SignedIn(LobbyPeer lobby)
		{
			var net = Client.Start(lobby.Port);
			new AudioClipStore();
			new ItemsManager();
			PlayerLoop.RunFrame(0.02f);
			Client.SignIn(lobby, 1);
			net.Items.UnpackJSON(Catalog.Split('\n'));
			net.Users.Copy(Player(2, 150, 1000));
			ItemsManager.Instance.Reload(); // as MainMenuApplication.Awake does
			return net;
		}

		// the lobby pushes the match's table and its award: the table is kept for the results
		// screen; the award makes LobbyNet read the profile again, whose xp now reaches level 3, so
		// TryLevelUp buys level_3's price, and the screen's callback gets the award
		[Fact]
		public void MatchAwardReadsTheProfileAndBuysTheLevelItsXpReaches()
		{
			using var lobby = new LobbyPeer();
			var net = SignedIn(lobby);
			L2C.MatchAward shown = null;
			net.onMatchAwardReceivedCallback += award => shown = award;
			var table = new L2C.MatchFinishTable { matchId = 5, success = true, score1 = 1, score2 = 0, matchFinishUserInfo = new global::ES.Table<MatchFinishUserInfo>() };
			table.matchFinishUserInfo.Add(1, new MatchFinishUserInfo { team = 1 });
			lobby.Reply(table);
			lobby.Reply(new L2C.MatchAward { matchId = 5, receivedAwards = new[] { new L2C.MatchAwardInfo { bundle = 20, amount = 1 } } });

			lobby.Reply(new L2C.GetProfileResult { messageId = lobby.Receive<C2L.GetProfile>().messageId, userTables = Player(2, 350, 1050) });
			var purchase = lobby.Receive<C2L.Purchase>();
			Assert.Equal((5ul, 1), (purchase.price, purchase.amount));
			Assert.Equal(20ul, shown.receivedAwards[0].bundle);
			Assert.Equal((5ul, 1ul), (net.LastMatchFinishTable.matchId, net.LastMatchFinishTable.matchFinishUserInfo.GetCopy(1).team));

			lobby.Reply(new L2C.BuyBundleResult { messageId = purchase.messageId, result = L2C.BuyBundleResult.Result.Success, ItemAmount = new[] { new L2C.ItemAmount { item = 3, amount = 1 } } });
			lobby.Reply(new L2C.GetProfileResult { messageId = lobby.Receive<C2L.GetProfile>().messageId, userTables = Player(3, 350, 1050) });
			Client.RunUntil(() => net.CurrentProfile.Level == 3);
			Assert.Equal((350, 1050), (net.CurrentProfile.Experience, net.CurrentProfile.SoftCurrency));
		}

		// the leave: ToMainMenu, and the lobby's possession tables after the match go into the
		// client's (the mp5's health down by its deterioration)
		[Fact]
		public void LeavingTheMatchTakesTheLobbysPossessionTables()
		{
			using var lobby = new LobbyPeer();
			var net = SignedIn(lobby);
			net.DisconnectFromGameServer();

			var toMainMenu = lobby.Receive<C2L.ToMainMenu>();
			var after = Player(2, 150, 1000);
			after.possessionHealth.AddReplace(4, new PossessionHealth { health = 88 });
			lobby.Reply(new L2C.ToMainMenuResult { messageId = toMainMenu.messageId, success = true, possesion = after.possession, possesionHealth = after.possessionHealth });
			Client.RunUntil(() => net.Users.possessionHealth.GetCopy(4).health != 90);
			Assert.Equal(88, net.Users.possessionHealth.GetCopy(4).health);
			Assert.False(net.InMatch);
		}
	}
}
