using System;
using System.Collections.Generic;
using System.IO;
using BEPUutilities;
using Common;
using Common.Debug;
using Common.Game;
using Common.Game.Input;
using Common.Game.Physics;
using GameServer.NPC;
using ES;
using Xunit;

namespace Tests.CommonGame
{
	// a match as a server runs it: GameState and Processors<GameState> built as GameMatchBase.StartMatch
	// and GameMatchWorker.Start build them (PhyBoss + PhyBepuBackend scene, the physics processors),
	// with the server flags; each tick is StartTick and RunProcessors, the commands of the tick fed in
	// at ProduceInputActions as GameMatchWorker feeds its own
	public class GameStateTests
	{
		static GameStateTests()
		{
			Startup.Run();
		}

		class Match
		{
			public readonly Monitor monitor = new Monitor();
			public readonly QueryExecutor queryExecutor = new QueryExecutor(null);
			public readonly PhyBoss phyBoss;
			public readonly PhyBepuScene phyScene;
			public readonly Processors<GameState> processors;
			public readonly GameState gamestate;
			public readonly GameModeTDM gameMode;
			public readonly List<Commands.Command> commands = new List<Commands.Command>();
			readonly Dictionary<ulong, Buttons> prevButtons = new Dictionary<ulong, Buttons>();

			public Match()
			{
				monitor.Init(new Logger());
				phyBoss = new PhyBoss(monitor);
				phyBoss.SetBackend(boss => new PhyBepuBackend(boss));
				phyScene = phyBoss.backend.CreateScene(Level());
				phyScene.GeneratePhysicsProcessors(queryExecutor);
				processors = new Processors<GameState>(new Type[] { typeof(GameState) }, new object[] { this, phyScene }, queryExecutor, ProcessorFlags.Server);
				gamestate = new GameState(monitor, new TableComparer(), phyBoss.tables, new UserTables(), new ItemTables(), new CardTables(), new MatchStateTables(), new InputActionTables(), new NavAgentTables(), new AchievementTables(), new AchievementTables());
				gameMode = new GameModeTDM(gamestate, queryExecutor, null);
				gamestate.MakeProcessorProduceCardsActions(queryExecutor);
			}

			// a floor 40 x 40 whose top is at y = 0
			static PhyBepuDesc[] Level()
			{
				var file = Path.GetTempFileName();
				PhyBepu.WriteBepuDesc(file, new[] { new PhyBepuDesc { type = BepuEntityType.Box, position = new Vector3(0, -0.5f, 0), orientation = Quaternion.Identity, width = 40, height = 1, length = 40 } });
				PhyBepu.ReadBepuDescMemory(File.ReadAllBytes(file), out var desc);
				File.Delete(file);
				return desc;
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
					foreach (var command in commands)
					{
						var current = command;
						current.time = current.observeTime = gs.Time;
						prevButtons.TryGetValue(current.client, out var prev);
						produceInput(gs, current, prev);
						respawn(gs, current);
						prevButtons[current.client] = current.buttons;
					}
				};
			}

			public void Tick()
			{
				gamestate.StartTick();
				gamestate.RunProcessors(processors.actions, name => { }, () => { });
			}

			public void Tick(int count)
			{
				for (int i = 0; i < count; i++)
					Tick();
			}

			// the data the spawn path reads: the match in gameplay, the physics descriptions, a base
			// character sheet, the state and weapon-state cards, and per user a loadout with a rifle
			// (itself a card, so it gets a mega card) and a grenade
			public void Setup()
			{
				gameMode.InitMatchState(gamestate.matchState);
				gamestate.matchState.matchState.AddReplace(1, new MatchState { matchMode = MatchMode.Gameplay });

				var phy = gamestate.phyDescTables;
				phy.material.Add(5000000001, new Common.Game.Physics.Material { staticFriction = 0.5f, dynamicFriction = 0.5f });
				phy.characterController.Add(5000000002, new Common.Game.Physics.CharacterControllerDesc { material = 5000000001, standHeight = 1.8f, crouchHeight = 1.2f, radius = 0.4f, gravity = 20, acceleration = 10, friction = 6, stopSpeed = 1, stepSize = 0.4f, jumpHeight = 1, slopeFriction = 1 });
				phy.mannequinDesc.Add(MannequinDesc.GetID(MannequinType.HumanoidStand), new MannequinDesc { type = MannequinType.HumanoidStand, position = new Vector3(0, 0.9f, 0), rotation = Quaternion.Identity, size = new Vector3(1, 1.8f, 1) });
				phy.mannequinDesc.Add(MannequinDesc.GetID(MannequinType.HumanoidCrouch), new MannequinDesc { type = MannequinType.HumanoidCrouch, position = new Vector3(0, 0.6f, 0), rotation = Quaternion.Identity, size = new Vector3(1, 1.2f, 1) });
				phy.hitBoxDesc.Add(5500000001, new HitBoxDesc { mannequinDesc = MannequinDesc.GetID(MannequinType.HumanoidStand), position = new Vector3(0, 0.9f, 0), rotation = Quaternion.Identity, size = new Vector3(0.2f, 0.5f, 0.2f), hitBoxType = HitBoxType.Body });
				phy.material.Add(5000000003, new Common.Game.Physics.Material());
				phy.shape.Add(5000000004, new Shape { material = 5000000003 });
				phy.sphere.Add(5000000004, new SphereShape { radius = 0.1f });
				phy.rigidBody.Add(5000000005, new RigidBody { shape = 5000000004, mass = 1 });
				phy.label.Add(5000000005, new Label { text = "grenade" });

				Catalog(gamestate.items, gamestate.cards);
				gamestate.ProduceCardsActions();
			}

			// a client of the team with a user whose loadout holds the rifle and the grenade
			public ulong AddClient(ulong client, ulong team)
			{
				ulong user = Profile(gamestate.profiles, client);
				gamestate.tables.client.Add(client, new Client { user = user, team = team, mask = 1 << (int)client });
				foreach (var score in new[] { gamestate.matchState.liveScore, gamestate.matchState.totalScore, gamestate.matchState.bestScore })
					score.Add(client);
				gamestate.matchState.clientMetaData.Add(client);
				gameMode.AddClient(gamestate.matchState, client);
				return client;
			}

			// a spawn zone of the team with one spawn point at the position
			public void AddSpawn(ulong zone, ulong team, Vector3 position, float yaw)
			{
				gamestate.tables.spawnZone.Add(zone, new SpawnZone { position = position, radius = 2, team = team });
				gamestate.tables.spawnPoint.Add(zone + 1, new SpawnPoint { spawnZone = zone, position = position, rotation = Quaternion.CreateFromYawPitchRoll(yaw, 0, 0) });
			}

			// the command a client sends this tick
			public void Command(ulong client, Buttons buttons = 0, Vector2 move = default(Vector2), float yaw = 0, float pitch = 0, ulong aimedAt = 0)
			{
				commands.RemoveAll(c => c.client == client);
				commands.Add(new Commands.Command { client = client, alive = true, buttons = buttons, moveVector = move, yaw = yaw, pitch = pitch, hitMannequinID = aimedAt, hitBoxType = HitBoxType.Body });
			}

			public ulong Avatar(ulong client)
			{
				return gamestate.tables.avatar.First(a => a.client == client);
			}

			// respawn is allowed 3 s after joining or dying: each client asks for it until its
			// avatar exists, then idles while the weapon is shown
			public void Spawn(params ulong[] clients)
			{
				for (int i = 0; i < 200 && Array.Exists(clients, c => Avatar(c) == 0); i++)
				{
					foreach (var client in clients)
						Command(client, Avatar(client) == 0 ? Buttons.Respawn : 0);
					Tick();
				}
				foreach (var client in clients)
					Command(client);
				Tick(20);
			}

			// two clients of teams 1 and 2, spawned 10 m apart facing each other
			public static Match Duel(float armour = 0, float armourPenetration = 1)
			{
				var match = new Match();
				match.Setup();
				var sheet = match.gamestate.cards.baseCharacterSheetParams.GetCopy(100);
				sheet.armour = armour;
				sheet.weaponArmourPenetration = armourPenetration;
				match.gamestate.cards.baseCharacterSheetParams.AddReplace(100, sheet);
				match.AddSpawn(50, 1, new Vector3(0, 0.1f, 0), 0);
				match.AddSpawn(60, 2, new Vector3(0, 0.1f, 10), MathHelper.Pi);
				match.AddClient(1, 1);
				match.AddClient(2, 2);
				match.Spawn(1, 2);
				return match;
			}

			public Health Health(ulong avatar)
			{
				return gamestate.tables.health.GetCopy(avatar);
			}
		}

		// the catalog the spawn path reads: a base character sheet, the state and weapon-state cards,
		// a rifle (itself a card, so it gets a mega card) and a grenade
		internal static void Catalog(ItemTables items, CardTables cards)
		{
			cards.baseCharacterSheetParams.Add(100, new CharacterSheetParams
			{
				health = 100, endurance = 100, enduranceRegen = 10, enduranceRequiredToRun = 10,
				speedLimitForward = 5, speedLimitSide = 4, speedLimitBackward = 3, speedLimitForwardAim = 2, speedLimitSideAim = 2, speedLimitBackwardAim = 2, maxAirSpeed = 1,
				avatarHeight = 1.5f, avatarHeightChangeSpeed = 10, enableToShootChangeSpeed = 10, jumpCDRegainSpeed = 1, aimingSpeed = 4,
				weaponFireRate = 600, weaponAmmoInClip = 30, weaponAmmoInInventory = 90, weaponMinDistance = 10, weaponMaxDistance = 100,
				weaponDamageOnMinDistance = 40, weaponDamageOnMaxDistance = 20, weaponDamageBody = 1, weaponDamageHead = 2, weaponArmourPenetration = 1,
				weaponShowDuration = 0.5f, weaponHideDuration = 0.5f, weaponReloadDuration = 1, weaponReloadFullDuration = 1, weaponReloadActualPercent = 0.5f,
				bulletsPerShot = 1, regenerationCooldown = 5, regenerationTickTime = 1,
				grenadeCount = 2, grenadeMinDamage = 10, grenadeMaxDamage = 80, grenadeMinDamageDistance = 1, grenadeMaxDamageDistance = 5,
			});
			ulong card = 200;
			foreach (var state in new[] { CharacterState.Body.Stand, CharacterState.Body.Crouch })
			{
				cards.card.Add(++card, new Card { name = "body " + state });
				cards.cardBodyState.Add(card, new CardBodyState { state = state });
			}
			foreach (var state in new[] { CharacterState.Move.Idle, CharacterState.Move.Walk, CharacterState.Move.Run })
			{
				cards.card.Add(++card, new Card { name = "move " + state });
				cards.cardMoveState.Add(card, new CardMoveState { state = state });
			}
			foreach (var state in new[] { CharacterState.Aim.Hip, CharacterState.Aim.Aim })
			{
				cards.card.Add(++card, new Card { name = "aim " + state });
				cards.cardAimState.Add(card, new CardAimState { state = state });
			}
			foreach (var name in new[] { "weapon_brandnew", "weapon_worn", "weapon_broken" })
				cards.card.Add(++card, new Card { name = name });

			items.item.Add(10, new Item { name = "rifle", slotMask = EquipmentSlot.PrimaryWeapon });
			cards.card.Add(10, new Card { name = "rifle" });
			items.item.Add(11, new Item { name = "grenade", slotMask = EquipmentSlot.Consumable0 });
			items.grenade.Add(11, new Common.Grenade { activationTime = 2 });
		}

		// the rows of user client + 1000, whose loadout holds the rifle and the grenade
		internal static ulong Profile(UserTables profiles, ulong client)
		{
			ulong user = client + 1000, loadout = client + 2000, rifle = client + 3000, grenade = client + 4000;
			profiles.account.Add(user, new Account { login = "user" + user, avatarUrl = "" });
			profiles.loadout.Add(loadout, new Loadout { account = user, name = "default" });
			profiles.possession.Add(rifle, new Possession { account = user, item = 10, amount = 1 });
			profiles.possessionUpgrade.Add(rifle, new PossessionUpgrade { level = 1 });
			profiles.equipped.Add(client + 5000, new Equipped { loadout = loadout, possession = rifle, slot = EquipmentSlot.PrimaryWeapon });
			profiles.possession.Add(grenade, new Possession { account = user, item = 11, amount = 1 });
			profiles.equipped.Add(client + 6000, new Equipped { loadout = loadout, possession = grenade, slot = EquipmentSlot.Consumable0 });
			return user;
		}

		[Fact]
		public void AvatarMovesForward()
		{
			var match = new Match();
			match.Setup();
			match.AddSpawn(50, 1, new Vector3(0, 0.1f, 0), 0);
			match.Spawn(match.AddClient(1, 1));
			var avatar = match.Avatar(1);
			var start = match.gamestate.tables.transformation.GetCopy(avatar).position;

			match.Command(1, move: new Vector2(0, 1));
			match.Tick(30);

			// a second of walking at speedLimitForward 5 along +z, the facing of yaw 0
			var end = match.gamestate.tables.transformation.GetCopy(avatar).position;
			Assert.InRange(end.Z - start.Z, 4, 5);
			Assert.Equal(start.X, end.X, 3);
			Assert.Equal(CharacterState.Move.Walk, match.gamestate.tables.characterState.GetCopy(avatar).move);
		}

		[Fact]
		public void ShotsDamageAndKillThenTheVictimRespawns()
		{
			var match = Match.Duel();
			ulong shooter = match.Avatar(1), victim = match.Avatar(2);

			// 600 rounds a minute fire every third tick; within the 10 m minimum distance a body shot
			// does the full 40
			match.Command(1, Buttons.Shoot, aimedAt: victim);
			match.Tick(2);
			Assert.Equal(60, match.Health(victim).hp);
			match.Tick(6);
			Assert.False(match.gamestate.tables.avatar.Exists(victim));
			Assert.Equal(27u, match.gamestate.tables.weaponAmmo.GetCopy(match.gamestate.tables.currentWeapon.GetCopy(shooter).weapon).ammoInClip);

			// the drop left by the victim takes its spawn point; the zone's other point is free
			match.gamestate.tables.spawnPoint.Add(62, new SpawnPoint { spawnZone = 60, position = new Vector3(3, 0.1f, 10), rotation = Quaternion.Identity });
			match.Command(1);
			match.Spawn(2);
			var respawned = match.Avatar(2);
			Assert.NotEqual(0ul, respawned);
			Assert.NotEqual(victim, respawned);
			Assert.Equal(100, match.Health(respawned).hp);
		}

		// the server's own ray decides: a shot turned away from the victim that the client names
		// misses it
		[Fact]
		public void ShotTurnedAwayMisses()
		{
			var match = Match.Duel();
			match.Command(1, Buttons.Shoot, yaw: 90, aimedAt: match.Avatar(2));
			match.Tick(2);
			Assert.Equal(100, match.Health(match.Avatar(2)).hp);
		}

		// no zombie spawns while every zombie spawn point is taken
		[Fact]
		public void NoZombieSpawnsWhileEveryPointIsTaken()
		{
			var match = Match.Duel();
			match.gamestate.tables.zombieCommanderDesc.Add(80, new ZombieCommanderDesc { maxZombieAmount = 5 });
			match.gamestate.tables.zombieSpawnPoint.Add(81, new ZombieSpawnPoint { position = new Vector3(0, 0.1f, 0) });
			ZombieSpawn.MakeProcessorSpawnLogic(match.queryExecutor)(match.gamestate);
			Assert.Equal(0, match.gamestate.tables.spawnZombie.count);
		}

		[Fact]
		public void GrenadeExplodesAfterItsTime()
		{
			var match = Match.Duel();
			match.Command(1, Buttons.Consume0);
			match.Tick();
			var thrown = match.gamestate.Time;
			match.Command(1);

			// the grenade item's activation time is 2 s, counted from the throw
			match.Tick(59);
			Assert.Equal(1, match.gamestate.tables.grenade.count);
			Assert.Equal(0, match.gamestate.tables.explosionEffect.count);
			match.Tick();
			Assert.Equal(thrown + 60, match.gamestate.Time);
			Assert.Equal(0, match.gamestate.tables.grenade.count);
			Assert.Equal(1, match.gamestate.tables.explosionEffect.count);
		}

		// armour takes the share of a shot that does not penetrate
		[Fact]
		public void ArmourTakesTheShareThatDoesNotPenetrate()
		{
			var match = Match.Duel(armour: 50, armourPenetration: 0.75f);
			match.Command(1, Buttons.Shoot, aimedAt: match.Avatar(2));
			match.Tick(2);
			var health = match.Health(match.Avatar(2));
			Assert.Equal((70, 40), (health.hp, health.ap));
		}

		// the kill is scored for the killer's client and team, with its shots and hits, and the death
		// for the victim's
		[Fact]
		public void KillIsScored()
		{
			var match = Match.Duel();
			match.Command(1, Buttons.Shoot, aimedAt: match.Avatar(2));
			match.Tick(8);
			var matchState = match.gamestate.matchState;
			Assert.Equal((1, 100), (matchState.liveScore.GetCopy(1).kills, matchState.liveScore.GetCopy(1).score));
			Assert.Equal(100, matchState.teamScore.GetCopy(1).score);
			Assert.Equal((3, 3, 120), (matchState.liveScore.GetCopy(1).shots, matchState.liveScore.GetCopy(1).hits, matchState.liveScore.GetCopy(1).damage));
			Assert.Equal(1, matchState.liveScore.GetCopy(2).deaths);
		}

		// a kill that brings the team to teamScoreToWin closes the match, which is over after the
		// closing time; its finish banks the killer's live score and grants the teams' MatchWin and
		// MatchLose
		[Fact]
		public void ScoreToWinEndsTheMatchWithItsWinner()
		{
			var match = Match.Duel();
			var matchState = match.gamestate.matchState;
			var scoring = matchState.scoringSettings.GetCopy(1);
			scoring.teamScoreToWin = 100;
			matchState.scoringSettings.AddReplace(1, scoring);
			match.Command(1, Buttons.Shoot, aimedAt: match.Avatar(2));
			match.Tick(8);
			match.gameMode.UpdateMatch(matchState);
			Assert.Equal(MatchMode.Closing, matchState.matchState.GetCopy(1).matchMode);
			Assert.False(match.gameMode.isMatchOver(match.gamestate));
			match.Tick(7);
			Assert.True(match.gameMode.isMatchOver(match.gamestate));

			match.gameMode.FinishGameplay(matchState);
			Assert.Equal((1, 100), (matchState.totalScore.GetCopy(1).kills, matchState.totalScore.GetCopy(1).score));
			var granted = match.gamestate.grantedAchievements;
			Assert.Equal(1ul, granted.awardedClient.GetCopy(granted.matchWin.ids[0]).client);
			Assert.Equal(2ul, granted.awardedClient.GetCopy(granted.matchLose.ids[0]).client);
		}

		// a zone whose only point is taken is occupied, so a teammate spawns in the team's other zone
		[Fact]
		public void TeammateSpawnsInTheZoneWithAFreePoint()
		{
			var match = new Match();
			match.Setup();
			match.AddSpawn(50, 1, new Vector3(0, 0.1f, 0), 0);
			match.AddSpawn(70, 1, new Vector3(10, 0.1f, 0), 0);
			match.AddClient(1, 1);
			match.Spawn(1);
			match.AddClient(3, 1);
			match.Spawn(3);
			Assert.NotEqual(0ul, match.Avatar(3));
			var first = match.gamestate.tables.transformation.GetCopy(match.Avatar(1)).position;
			var second = match.gamestate.tables.transformation.GetCopy(match.Avatar(3)).position;
			Assert.Equal(10, Math.Abs(second.X - first.X), 3);
		}

		// a teammate who hit the victim, even more than once, before another killed it gets an assist
		[Fact]
		public void EarlierAttackerGetsAnAssist()
		{
			var match = Match.Duel();
			match.AddSpawn(70, 1, new Vector3(2, 0.1f, 0), 0);
			match.AddClient(3, 1);
			match.Spawn(3);
			var victim = match.Avatar(2);
			match.Command(1, Buttons.Shoot, aimedAt: victim);
			match.Tick(5);
			match.Command(1);
			Assert.Equal(20, match.Health(victim).hp);
			// turned to the victim, 2 m to the side and 10 m ahead
			match.Command(3, Buttons.Shoot, yaw: -11.3f, aimedAt: victim);
			match.Tick(2);
			Assert.False(match.gamestate.tables.avatar.Exists(victim));

			var pending = match.gamestate.pendingAchievements;
			Assert.Equal(1, pending.assistKill.count);
			Assert.Equal(1ul, pending.awardedClient.GetCopy(pending.assistKill.ids[0]).client);
		}

		// an empty clip reloads by itself: the whole clip at once, from the inventory
		[Fact]
		public void EmptyClipReloads()
		{
			var match = Match.Duel();
			var weapon = match.gamestate.tables.currentWeapon.GetCopy(match.Avatar(1)).weapon;
			match.Command(1, Buttons.Shoot);
			match.Tick(90);
			match.Command(1);
			Assert.Equal(0u, match.gamestate.tables.weaponAmmo.GetCopy(weapon).ammoInClip);
			match.Tick(40);
			var ammo = match.gamestate.tables.weaponAmmo.GetCopy(weapon);
			Assert.Equal((30u, 60u), (ammo.ammoInClip, ammo.ammoInInventory));
			Assert.Equal(Reloading.State.Inactive, match.gamestate.tables.reloading.GetCopy(weapon).state);
		}

		// aiming brings the forward speed down to speedLimitForwardAim
		[Fact]
		public void AimingSlowsWalking()
		{
			var match = new Match();
			match.Setup();
			match.AddSpawn(50, 1, new Vector3(0, 0.1f, 0), 0);
			match.Spawn(match.AddClient(1, 1));
			var avatar = match.Avatar(1);
			match.Command(1, Buttons.Aim);
			match.Tick();
			Assert.Equal(CharacterState.Aim.Aim, match.gamestate.tables.characterState.GetCopy(avatar).aim);
			var start = match.gamestate.tables.transformation.GetCopy(avatar).position;
			match.Command(1, Buttons.Aim, new Vector2(0, 1));
			match.Tick(30);
			var end = match.gamestate.tables.transformation.GetCopy(avatar).position;
			Assert.InRange(end.Z - start.Z, 1.5f, 2);
		}

		// a card modifier adds to a parameter of the character sheet
		static void Modify(Match match, ulong card, string parameter, float value)
		{
			var cards = match.gamestate.cards;
			var name = cards.charSheetParamName.First(n => n.name == parameter);
			if (name == 0)
			{
				name = 300 + (ulong)cards.charSheetParamName.count;
				cards.charSheetParamName.Add(name, new CharSheetParamName { name = parameter });
				cards.charSheetParamOperator.Add(name, new CharSheetParamOperator { oper = CharSheetParamModifierOperator.Add });
			}
			cards.modifierValue.Add(400 + (ulong)cards.modifierValue.count, new ModifierValue { card = card, charSheetParamName = name, value = value });
			match.gamestate.ProduceCardsActions();
		}

		// the move-state card of Walk is applied while walking
		[Fact]
		public void WalkCardRaisesTheSpeed()
		{
			var match = new Match();
			match.Setup();
			var cards = match.gamestate.cards;
			Modify(match, cards.cardMoveState.First(c => c.state == CharacterState.Move.Walk), "speedLimitForward", 1);
			match.AddSpawn(50, 1, new Vector3(0, 0.1f, 0), 0);
			match.Spawn(match.AddClient(1, 1));
			var avatar = match.Avatar(1);
			Assert.Equal(5, match.gamestate.tables.characterSheetParams.GetCopy(avatar).speedLimitForward);
			match.Command(1, move: new Vector2(0, 1));
			match.Tick(30);
			Assert.Equal(6, match.gamestate.tables.characterSheetParams.GetCopy(avatar).speedLimitForward);
			Assert.InRange(match.gamestate.tables.transformation.GetCopy(avatar).position.Z, 5, 6);
		}

		// the weapon's card is forged into a mega card of the possession, which makes the clip
		[Fact]
		public void WeaponCardMakesTheClip()
		{
			var match = new Match();
			match.Setup();
			Modify(match, 10, "weaponAmmoInClip", 10);
			match.AddSpawn(50, 1, new Vector3(0, 0.1f, 0), 0);
			match.Spawn(match.AddClient(1, 1));
			var weapon = match.gamestate.tables.currentWeapon.GetCopy(match.Avatar(1)).weapon;
			Assert.Equal(40u, match.gamestate.tables.weaponAmmo.GetCopy(weapon).ammoInClip);
		}

		[Fact]
		public void ProcessorsAreMade()
		{
			var match = new Match();
			Assert.NotNull(match.processors.actions[(int)ProcessorName.AvatarMovement]);
			var client = new Processors<GameState>(new Type[] { typeof(GameState) }, new object[] { match.phyScene }, match.queryExecutor, ProcessorFlags.MatchWorker);
			Assert.NotNull(client.actions[(int)ProcessorName.UpdateCharacterSheet]);
		}
	}
}
