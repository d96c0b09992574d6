using System.Linq;
using Common;
using Common.Lobby.Protocol;
using GameClient;
using GameClient.Audio;
using GameClient.UI.MainMenu;
using GameClient.UI.MainMenu.Models.ArsenalWindow;
using GameClient.UI.MainMenu.Views.Arsenal;
using UnityEngine;
using Xunit;

namespace Tests.GameClient
{
	// the arsenal's model as MainMenuApplication.Awake builds the main menu (ItemsManager.Reload, then
	// MainMenuModel), over the item and user table sets the lobby sends after a login
	[Collection("Unity")]
	public class ArsenalModelTests
	{
		// soft currency 1, hard currency 2, level 3, arsenal group 6 (two groups; bundle 20 opens the
		// second for 50 hard); weapons mp5 300 soft, ak47 800, m4 500, awp 1200 from level 5, m249 400
		// in arsenal group 2; uzi only leased, a day for 10 hard; ad_reward, which the main menu reads too
		const string Catalog = """
			{
			item:[
				{id:1,name:"soft_currency",},
				{id:2,name:"hard_currency",},
				{id:3,name:"level",},
				{id:6,name:"arsenal_group",possessionLimit:2,},
				{id:7,name:"mp5",slotMask:1,},
				{id:8,name:"ak47",slotMask:1,},
				{id:9,name:"m4",slotMask:1,},
				{id:10,name:"awp",slotMask:1,},
				{id:11,name:"m249",slotMask:1,},
				{id:12,name:"uzi",slotMask:1,},
			],
			bundle:[
				{id:20,name:"arsenal_group_2",},
				{id:30,name:"ad_reward",},
			],
			bundleContent:[
				{id:7,amount:1,bundle:7,item:7,},
				{id:8,amount:1,bundle:8,item:8,},
				{id:9,amount:1,bundle:9,item:9,},
				{id:10,amount:1,bundle:10,item:10,},
				{id:11,amount:1,bundle:11,item:11,},
				{id:12,amount:1,bundle:12,item:12,leaseDuration:86400,},
				{id:20,amount:1,bundle:20,item:6,},
				{id:30,amount:5,bundle:30,item:2,},
			],
			bundleRequirement:[
				{id:11,amount:2,bundle:11,item:6,},
				{id:20,amount:1,bundle:20,item:6,},
			],
			equipRequirement:[
				{id:1,amount:5,item:10,requirement:3,},
			],
			price:[
				{id:7,bundle:7,},
				{id:8,bundle:8,},
				{id:9,bundle:9,},
				{id:10,bundle:10,},
				{id:11,bundle:11,},
				{id:12,bundle:12,},
				{id:20,bundle:20,},
			],
			priceContent:[
				{id:7,amount:300,currency:1,price:7,},
				{id:8,amount:800,currency:1,price:8,},
				{id:9,amount:500,currency:1,price:9,},
				{id:10,amount:1200,currency:1,price:10,},
				{id:11,amount:400,currency:1,price:11,},
				{id:12,amount:10,currency:2,price:12,},
				{id:20,amount:50,currency:2,price:20,},
			],
			category:[
				{id:1,name:"soft_currency",},
				{id:2,name:"hard_currency",},
				{id:3,name:"level",},
				{id:6,name:"arsenal_group",},
			],
			categoryMembership:[
				{id:1,category:1,item:1,},
				{id:2,category:2,item:2,},
				{id:3,category:3,item:3,},
				{id:6,category:6,item:6,},
			],
			}
			""";

		// user 1: 1000 soft, level 2, arsenal group 1; owns the mp5 (equipped) and the ak47
		const string Player = """
			{
			account:[
				{id:1,avatarUrl:"",login:"Player1",},
			],
			possession:[
				{id:1,account:1,amount:1000,item:1,},
				{id:2,account:1,amount:2,item:3,},
				{id:3,account:1,amount:1,item:6,},
				{id:4,account:1,amount:1,item:7,},
				{id:5,account:1,amount:1,item:8,},
			],
			loadout:[
				{id:1,account:1,name:"default",},
			],
			equipped:[
				{id:1,loadout:1,possession:4,slot:1,},
			],
			}
			""";

		// the weapon state cards: a worn weapon (health under 80) does 75% of its damage, a broken
		// one (under 60) 50%
		const string Cards = """
			{
			card:[
				{id:1,name:"weapon_worn",},
				{id:2,name:"weapon_broken",},
			],
			modifierValue:[
				{id:1,card:1,value:0.75,},
				{id:2,card:2,value:0.5,},
			],
			}
			""";

		static T Tables<T>(string text) where T : global::ES.TableSet<T>, new()
		{
			var tables = new T();
			tables.UnpackJSON(text.Split('\n'));
			return tables;
		}

		static ArsenalPanelModel MainMenu(LobbyPeer lobby)
		{
			var net = Client.Start(lobby.Port);
			new AudioClipStore();
			new ItemsManager();
			PlayerLoop.RunFrame(0.02f);
			Client.SignIn(lobby, 1);
			// what the replies to GetItems and GetProfile do with the lobby's table sets
			net.Items.Copy(Tables<ItemTables>(Catalog));
			net.Users.Copy(Tables<UserTables>(Player));
			return new GameObject("MainMenu").AddComponent<MainMenuApplication>().Model.ArsenalPanelModel;
		}

		// the state ArsenalItemObject.Update shows, from the model's answers in its order
		static ArsenalItemStates State(ArsenalPanelModel arsenal, EquipItemInfo item)
		{
			if (!arsenal.GetIsItemUnlocked(item))
				return ArsenalItemStates.Locked;
			if (arsenal.TryGetPossession(item) == null)
				return ArsenalItemStates.Unlocked;
			return arsenal.GetIsItemEquipped(item) ? ArsenalItemStates.Equipped : ArsenalItemStates.Bought;
		}

		// owned weapons first, each group by price; locked by level (awp) or by arsenal group (m249)
		[Fact]
		public void WeaponListGivesEachWeaponItsState()
		{
			using var lobby = new LobbyPeer();
			var arsenal = MainMenu(lobby);

			var weapons = arsenal.WeaponsListModel.AllWeapons.Select(w => w.Name + " " + State(arsenal, w));
			Assert.Equal(new[] { "mp5 Equipped", "ak47 Bought", "m249 Locked", "m4 Unlocked", "awp Locked" }, weapons);
		}

		// the equip button as ArsenalController.RequestEquip calls LobbyNet: the lobby's EquipResult
		// goes into the client's loadout, then onComplete lets the arsenal refresh
		[Fact]
		public void EquipResultPutsThePossessionIntoTheLoadoutThenCompletes()
		{
			using var lobby = new LobbyPeer();
			var arsenal = MainMenu(lobby);
			var net = global::GameClient.Network.LobbyNet.instance;
			var ak47 = arsenal.TryGetPossession(ItemsManager.Instance.EquipItems.Find(i => i.Name == "ak47"));
			var completed = false;
			net.RequestEquip(ak47.PossessionId, net.CurrentProfile.CurrentLoadout.Id, ak47.Slot, () => completed = true);

			var equip = lobby.Receive<C2L.Equip>();
			Assert.Equal((5ul, 1ul, EquipmentSlot.PrimaryWeapon), (equip.possession, equip.loadout, equip.slot));
			lobby.Reply(new L2C.EquipResult { messageId = equip.messageId, result = L2C.TransactionResult.Result.Success, equippedId = 1 });
			Client.RunUntil(() => completed);
			Assert.True(arsenal.GetIsItemEquipped(ak47));
			Assert.Equal(5ul, net.Users.equipped.GetCopy(1).possession);
		}

		// the craft recipe's buy button as ArsenalController.RequestPurchaise calls LobbyNet: a success
		// takes the lobby's profile before onSuccess; a refusal calls only onError and keeps the tables
		[Fact]
		public void PurchaseTakesTheProfileOnSuccessAndLeavesTheTablesOnRefusal()
		{
			using var lobby = new LobbyPeer();
			var arsenal = MainMenu(lobby);
			var net = global::GameClient.Network.LobbyNet.instance;
			var m4 = ItemsManager.Instance.EquipItems.Find(i => i.Name == "m4");
			var outcome = "";
			net.RequestPurchase(m4.CraftRecipe.PriceId, result => outcome = "bought", () => outcome = "refused");

			var purchase = lobby.Receive<C2L.Purchase>();
			Assert.Equal((9ul, 1), (purchase.price, purchase.amount));
			lobby.Reply(new L2C.BuyBundleResult { messageId = purchase.messageId, result = L2C.BuyBundleResult.Result.Success, ItemAmount = new[] { new L2C.ItemAmount { item = 9, amount = 1 } } });
			var profile = Tables<UserTables>(Player);
			profile.possession.AddReplace(1, new Possession { account = 1, amount = 500, item = 1 });
			profile.possession.AddReplace(6, new Possession { account = 1, amount = 1, item = 9 });
			lobby.Reply(new L2C.GetProfileResult { messageId = lobby.Receive<C2L.GetProfile>().messageId, userTables = profile });
			Client.RunUntil(() => outcome != "");
			Assert.Equal("bought", outcome);
			Assert.Equal((500, ArsenalItemStates.Bought), (net.CurrentProfile.SoftCurrency, State(arsenal, m4)));

			outcome = "";
			net.RequestPurchase(ItemsManager.Instance.EquipItems.Find(i => i.Name == "ak47").CraftRecipe.PriceId, result => outcome = "bought", () => outcome = "refused");
			lobby.Reply(new L2C.BuyBundleResult { messageId = lobby.Receive<C2L.Purchase>().messageId, result = L2C.BuyBundleResult.Result.Failure });
			Client.RunUntil(() => outcome != "");
			Assert.Equal(("refused", 500), (outcome, net.CurrentProfile.SoftCurrency));
		}

		// ToBattleButtonView's checks before ToBattle: an equipped lease whose expireTime has passed
		// keeps the player out of battle until it is leased again; under 80 health the warning gives
		// the worn weapon's damage reduce, under 60 the broken one's
		[Fact]
		public void ToBattleChecksRestOnTheEquippedLeaseAndTheWeaponsHealth()
		{
			using var lobby = new LobbyPeer();
			var arsenal = MainMenu(lobby);
			var net = global::GameClient.Network.LobbyNet.instance;
			net.Cards.Copy(Tables<CardTables>(Cards));
			net.Users.possession.AddReplace(6, new Possession { account = 1, amount = 1, item = 12, expireTime = System.DateTime.Now.AddMinutes(-1) });
			net.Users.equipped.AddReplace(1, new Equipped { loadout = 1, possession = 6, slot = EquipmentSlot.PrimaryWeapon });
			Assert.False(arsenal.LeaseItemsListModel.GetIsItAllowedToGoIntoBattle());

			net.Users.possession.AddReplace(6, new Possession { account = 1, amount = 1, item = 12, expireTime = System.DateTime.Now.AddDays(1) });
			arsenal.LeaseItemsListModel.RefreshUserInfo();
			Assert.True(arsenal.LeaseItemsListModel.GetIsItAllowedToGoIntoBattle());

			var reduce = new[] { 80, 79, 59 }.Select(health =>
			{
				net.Users.possessionHealth.AddReplace(6, new PossessionHealth { health = health });
				return arsenal.WeaponsListModel.GetWeaponDamageReduce();
			});
			Assert.Equal(new[] { 0, 25, 50 }, reduce);
		}

		[Fact]
		public void NextArsenalGroupCostsWhatItsBundleAsksAndNothingOnceAllAreOpen()
		{
			using var lobby = new LobbyPeer();
			var weapons = MainMenu(lobby).WeaponsListModel;
			Assert.Equal((50, 20ul), (weapons.CurrencyRequirement, weapons.GroupBuyPriceId));

			global::GameClient.Network.LobbyNet.instance.Users.possession.AddReplace(3, new Possession { account = 1, amount = 2, item = 6 });
			Assert.Equal((0, 0ul), (weapons.CurrencyRequirement, weapons.GroupBuyPriceId));
		}
	}
}
