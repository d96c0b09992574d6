// The host's part of a match (see Program.cs): the objects of a map's scene, built when the client
// loads it; the scripts the HUD prefabs carry; held keys and mouse moves as InputController reads
// them; and the lines it prints from the client's match state and its HUD.
//
//   --hold NAME=SECONDS[@AT]   hold the key NAME (a KeyCode: W, A, S, D, T, K, Mouse0, ...) or the
//                              input button NAME (Jump, Aim, Shoot, Reload, Grenade, Knife, Strafe,
//                              FirstAidKit) for SECONDS, from AT
//   --mouse DX,DY[@AT]         move the mouse by DX, DY pixels in one frame
//   --web-pause                the pause window of the web build's HUD (PauseGameWindowWeb, with
//                              graphics quality and mouse sensitivity) instead of the mobile one
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Game;
using Common.Game.Physics;
using GameClient;
using GameClient.Map;
using GameClient.Managers.Game;
using GameClient.UI.HUD;
using GameClient.UI.HUD.WeaponAmmo;
using UnityEngine;
using UnityEngine.UI;
using ES;
using DeathLog = GameClient.UI.HUD.DeathLog;
using HitIndicator = GameClient.UI.HUD.HitIndicator;
using SpawnPoint = GameClient.Map.SpawnPoint;
using SpawnZone = GameClient.Map.SpawnZone;

static partial class Program
{
	static readonly List<((string name, double seconds), double at)> holds = new List<((string, double), double)>();
	static readonly List<(Vector2 delta, double at)> mouseMoves = new List<(Vector2, double)>();
	static readonly Dictionary<string, double> held = new Dictionary<string, double>();
	static double nextSample;
	static bool webPause;
	static readonly HashSet<string> events = new HashSet<string>();

	// Says text once for the key (a match event: a kill, a hit, a new entity).
	static void Event(string key, Func<string> text) { Event(key, true, text); }

	static void Event(string key, bool condition, Func<string> text)
	{
		if (condition && events.Add(key))
			Say(text());
	}

	static bool MatchOption(string[] args, ref int i)
	{
		switch (args[i])
		{
			case "--hold": holds.Add(At(args[++i], s => (s.Substring(0, s.IndexOf('=')), double.Parse(s.Substring(s.IndexOf('=') + 1))))); return true;
			case "--mouse": mouseMoves.Add(At(args[++i], s => new Vector2(float.Parse(s.Split(',')[0]), float.Parse(s.Split(',')[1])))); return true;
			case "--web-pause": webPause = true; return true;
		}
		return false;
	}

	// The held keys and buttons, and this frame's mouse move.
	static void MatchInput(double now)
	{
		var move = mouseMoves.Where(m => m.at <= now).ToList();
		Input.SetAxis("Mouse X", move.Sum(m => m.delta.x));
		Input.SetAxis("Mouse Y", move.Sum(m => m.delta.y));
		foreach (var m in move)
		{
			mouseMoves.Remove(m);
			Say($"mouse {m.delta.x},{m.delta.y}");
		}
		foreach (var h in holds.Where(h => h.at <= now).ToList())
		{
			holds.Remove(h);
			held[h.Item1.name] = now + h.Item1.seconds;
			Hold(h.Item1.name, true);
			Say($"hold {h.Item1.name} for {h.Item1.seconds} s");
		}
		foreach (var h in held.Where(h => h.Value <= now).ToList())
		{
			held.Remove(h.Key);
			Hold(h.Key, false);
		}
	}

	static void Hold(string name, bool on)
	{
		if (Enum.TryParse<KeyCode>(name, out var key))
			Input.SetKey(key, on);
		else
			Input.SetAxis(name, on ? 1 : 0);
	}

	// The HUD canvas (Prefabs/UI/HUD/Canvas) with the scripts the match's HUD carries: the ones
	// it reaches through their static instance (the pickup and sniper indicators InputController
	// reads, the kill message, the kick window, the kill feed with its lines, the results screen),
	// the ones that request the respawns (StartMatch, the Announcer's countdown), the pause window
	// Escape finds on the canvas, and the display scripts. (Not AFKKick: its Update hides the kick
	// window every frame outside its own warning, 300000 s away, so the game server's kick window
	// would not show; nor the debug ones, AnimatorDebug, GraphicsDebugTimer and FpsIndicator.)
	static void PrepareHud()
	{
		// an avatar's description is made by the code (AvatarPool, AvatarManager) and handed to the
		// HUD's nicks and markers: no prefab holds one
		Placeholders.excludedTypes.Add(typeof(GameClient.Player.AvatarDescription));
		var hud = UnityEngine.Resources.Load<GameObject>("Prefabs/UI/HUD/Canvas").transform;
		foreach (var t in new[] { typeof(StartMatch), typeof(Announcer), typeof(PickupIndicator), typeof(SniperShootIndicator), typeof(KillMessage), typeof(KickWindow), typeof(DeathLog), typeof(MatchResultScreen),
			typeof(WeaponInfoPanel), typeof(HealthWindow), typeof(ReloadIndicator), typeof(EnduranceIndicator), typeof(HitIndicator), typeof(KillIndicator), typeof(Sight) })
			hud.Find(t.Name).gameObject.AddComponent(t);
		// the display scripts placed where their code finds its objects: the ammo counts and the
		// sight shown only while the local avatar lives, the map's name and description in the battle
		// info, and on the canvas itself the stats window (its StatsWindow and MatchInfo button), the
		// connection lost message (its ConnectionLostMessage/Text, whose prefab text is the template
		// of the seconds) and the bad connection icon (BadConnection with its three images)
		foreach (var (path, t) in new[] { ("WeaponAmmo/WeaponAmmoInClip", typeof(WeaponAmmoInClip)), ("WeaponAmmo/WeaponAmmoInInventory", typeof(WeaponAmmoInInventory)),
			("WeaponAmmo", typeof(LocalAvatarElement)), ("Sight", typeof(LocalAvatarElement)), ("BattleInfo/MapNameText", typeof(MapNameTextLoader)), ("BattleInfo/MapDescriptionText", typeof(MapDescriptionTextLoader)) })
			hud.Find(path).gameObject.AddComponent(t);
		hud.Find("ConnectionLostMessage/Text").GetComponent<Text>().text = "Connection lost: [TIME] s";
		foreach (var t in new[] { webPause ? typeof(StatsWindowWeb) : typeof(StatsWindowMobile), typeof(ConnectionLostMessage), typeof(BadConnectionIcon) })
			hud.gameObject.AddComponent(t);
		// the pause window, which Escape finds on the canvas itself (internal, so found by its name);
		// its menu and confirm dialog start hidden, as their canvas groups in the prefab
		foreach (var panel in new[] { "PausePanel*/Main*", "PausePanel*/ConfirmWindow*" })
		{
			var group = hud.Find(panel).GetComponent<CanvasGroup>();
			group.alpha = 0;
			group.blocksRaycasts = false;
		}
		hud.gameObject.AddComponent(typeof(MatchResultScreen).Assembly.GetType("GameClient.UI.HUD.PauseGameWindow" + (webPause ? "Web" : "Mobile")));
		for (var i = 0; i < 5; i++)
			hud.Find("DeathLog/Content/Line" + i).gameObject.AddComponent<DeathLogEntry>();
	}

	// A map's scene as shared/survey/client.md 4.7 lists what the client finds in it: a camera not
	// tagged CanvasCamera (AvatarManager's scene camera between lives), TracerManager,
	// MiniMapManager, MapDescriptionLoader, and the map objects placed as the map's _mapdata.txt says
	// (the spawn zones with their points, the zombie spawn points).
	static void BuildGameScene(string map)
	{
		var objects = new List<GameObject> { Make("Main Camera", null, typeof(Camera)), Make("TracerManager", null, typeof(Launcher).Assembly.GetType("GameClient.TracerManager")),
			Make("MiniMapManager", null, typeof(MiniMapManager)), Make("MapDescriptionLoader", null, typeof(MapDescriptionLoader)) };
		var state = new GameStateTables();
		var physics = new PhyDescTables();
		var folder = Path.Combine(UnityEngine.Resources.root, "content", "scenes", map);
		GameServer.MapData.Load(Path.Combine(folder, map + "_mapdata.txt"), state, new MatchStateTables(), physics);
		// the level's boxes (layer 0, which the client's casts test with the avatars' hit boxes)
		PhyBepu.ReadBepuDescMemory(File.ReadAllBytes(Path.Combine(folder, map + ".bepu.bytes")), out var level);
		foreach (var box in level.Where(b => b.type == BepuEntityType.Box))
		{
			var go = Make("Box", null, typeof(BoxCollider));
			go.transform.position = box.position.ToUnity();
			go.transform.rotation = box.orientation.ToUnity();
			go.GetComponent<BoxCollider>().size = new Vector3(box.width, box.height, box.length);
			objects.Add(go);
		}
		PrepareSkin(physics);
		for (var i = 0; i < state.spawnZone.count; i++)
		{
			var row = state.spawnZone.data[i];
			var zone = Make("SpawnZone", null, typeof(SpawnZone));
			zone.GetComponent<SpawnZone>().startTeam = row.team;
			zone.transform.position = row.position.ToUnity();
			zone.transform.localScale = new Vector3(row.radius, 1, 1);
			objects.Add(zone);
		}
		for (var i = 0; i < state.spawnPoint.count; i++)
		{
			var row = state.spawnPoint.data[i];
			var point = Make("SpawnPoint", objects[4 + level.Count(b => b.type == BepuEntityType.Box) + state.spawnZone.ids.Take(state.spawnZone.count).ToList().IndexOf(row.spawnZone)].transform, typeof(SpawnPoint));
			point.transform.position = row.position.ToUnity();
			point.transform.rotation = row.rotation.ToUnity();
		}
		for (var i = 0; i < state.zombieSpawnPoint.count; i++)
		{
			var row = state.zombieSpawnPoint.data[i];
			var point = Make("ZombieSpawnPoint", null, typeof(GameClient.Map.ZombieSpawnPoint));
			point.GetComponent<GameClient.Map.ZombieSpawnPoint>().spawnType = row.type;
			point.transform.position = row.position.ToUnity();
			point.transform.rotation = row.rotation.ToUnity();
			objects.Add(point);
		}
		foreach (var go in objects)
			go.SetActive(true);
		Say($"{map} scene built: camera, tracers, minimap, map description, {objects.Count(o => o.name == "Box")} boxes, {state.spawnZone.count} spawn zones with {state.spawnPoint.count} points, {state.zombieSpawnPoint.count} zombie spawn points");
	}

	// The skins' animated models (content/skin/animation/default and /zombie: the skeletons the
	// avatars' and zombies' models hang on) with the hit boxes RaycastManager casts at: a box for each
	// hit box of the standing mannequin of the map's physics, with its HitBox script, on the skin's
	// layer.
	static void PrepareSkin(PhyDescTables physics)
	{
		var stand = physics.mannequinDesc.First(m => m.type == MannequinType.HumanoidStand);
		foreach (var name in new[] { "default", ZombieManager.ZombieAnimation })
		{
			var skin = UnityEngine.Resources.Load<GameObject>(GameClient.Resources.ResourceUtility.GetPathForResource(name, GameClient.Resources.ResourceType.Skin, GameClient.Resources.ResourceFormat.Animation));
			if (skin.GetComponentsInChildren<BoxCollider>().Length > 0)
				continue;
			for (var i = 0; i < physics.hitBoxDesc.count; i++)
			{
				var desc = physics.hitBoxDesc.data[i];
				if (desc.mannequinDesc != stand)
					continue;
				var box = skin.transform.Find(desc.hitBoxType.ToString()).gameObject;
				box.layer = 12;
				box.transform.localPosition = desc.position.ToUnity();
				box.transform.localRotation = desc.rotation.ToUnity();
				box.AddComponent<BoxCollider>().size = desc.size.ToUnity();
				var hitBox = box.AddComponent<GameClient.Physics.HitBox.HitBox>();
				hitBox.mannequinType = MannequinType.HumanoidStand;
				hitBox.hitBoxType = desc.hitBoxType;
			}
		}
	}

	// The match searching screen's texts (header, time left, the map found) and its continue and leave buttons; then what the client's
	// match state shows, each line when it changes: the match's mode and time, the local avatar
	// (position, look, move state, health, weapon and ammo, grenades), the Announcer's text (respawn
	// countdown), the death camera, the score, each new kill, damage marker and hit indicator, and
	// the entities ObserveEntities names. Position, weapon and score are sampled twice a second.
	static void ObserveMatch()
	{
		var search = "MainMenu/MatchSearchingView*/";
		if (Find(search) != null)
		{
			var texts = string.Join(", ", new[] { "HeaderText", "TimeLeftText", "MapFound/MapNameText", "MapFound/MapDescriptionText" }.Select(p => TextAt(search + p)).Where(t => !string.IsNullOrEmpty(t)))
				+ string.Concat(new[] { "Continue", "Leave" }.Where(b => Find(search + "MapFound/Button" + b)?.activeSelf == true).Select(b => $" [{b}]"));
			Show("match search", texts == "" ? "none" : texts);
		}
		ObserveEnd();
		var match = GameMatch.instance;
		if (match == null || match.gamestate == null)
			return;
		var gs = match.gamestate;
		var now = clock.Elapsed.TotalSeconds;
		if (gs.matchState.matchState.TryGetCopy(1, out var ms) && gs.Time > 0)
		{
			var left = (Math.Max(0, ms.matchModeSwitchTime - gs.Time) + GameState.HZ - 1) / GameState.HZ;
			Show("match", $"{ms.matchMode}" + (ms.matchMode == MatchMode.Gameplay ? $", {(left + 5) / 10 * 10} s left" : ms.matchMode == MatchMode.Frozen ? $", {left} s" : "")
				+ $", teams {gs.matchState.teamScore.GetCopy(1).score}:{gs.matchState.teamScore.GetCopy(2).score}");
		}
		Show("announcer", Find("HUD Canvas/Announcer")?.GetComponent<CanvasGroup>().alpha > 0 ? TextAt("HUD Canvas/Announcer/Text") : "none");
		Show("death camera", match.GetAvatarManager().deathCamera != null ? "on" : "off");
		var avatar = match.localAvatarID;
		var sample = now >= nextSample || !shown.ContainsKey("avatar") || (avatar == 0) != (shown["avatar"] == "none");
		ObserveHud(sample);
		if (sample)
		{
			nextSample = now + 0.5;
			// the match's score so far: the banked total and this life's
			if (match.localClientID != 0 && gs.matchState.liveScore.TryGetCopy(match.localClientID, out var live) && gs.matchState.totalScore.TryGetCopy(match.localClientID, out var total))
				Show("score", $"{total.score + live.score}, kills {total.kills + live.kills}, deaths {total.deaths + live.deaths}, shots {total.shots + live.shots}, hits {total.hits + live.hits}");
			if (avatar != 0 && gs.tables.transformation.TryGetCopy(avatar, out var t))
			{
				var look = gs.tables.look.GetCopy(avatar);
				var cs = gs.tables.characterState.GetCopy(avatar);
				Show("avatar", $"{avatar} team {gs.tables.avatar.GetCopy(avatar).team} at ({t.position.X:0.0}, {t.position.Y:0.0}, {t.position.Z:0.0}) yaw {t.rotationAngle:0} pitch {(look.pitch > 180 ? look.pitch - 360 : look.pitch):0}, {cs.move} {cs.body} {cs.aim}"
					+ (gs.tables.characterController.GetCopy(avatar).isOnGround ? "" : " in the air"));
				var weapon = gs.tables.currentWeapon.GetCopy(avatar).weapon;
				var ammo = gs.tables.weaponAmmo.GetCopy(weapon);
				var grenades = gs.tables.grenadeBag.count > 0 ? gs.tables.grenadeBag.data.Take(gs.tables.grenadeBag.count).Where((b, i) => gs.tables.equippedItem.GetCopy(gs.tables.grenadeBag.ids[i]).avatar == avatar).Sum(b => b.amount) : 0;
				Show("weapon", $"{ItemName(gs, weapon)} {ammo.ammoInClip}/{ammo.ammoInInventory}" + (gs.tables.reloading.GetCopy(weapon).state != 0 ? " reloading" : "")
					+ (gs.tables.changingWeapon.GetCopy(weapon).state != 0 ? " changing" : "") + $", grenades {grenades}");
			}
			else
				Show("avatar", "none");
		}
		ObserveEntities(gs, avatar);
		Show("knife", avatar != 0 && gs.tables.knifeState.GetCopy(avatar).state == KnifeState.State.Active ? "striking" : "none");
		if (avatar != 0 && gs.tables.health.TryGetCopy(avatar, out var health))
			Show("health", $"{health.hp}/{health.maxHp}");
		for (var i = 0; i < gs.tables.deathLog.count; i++)
		{
			var log = gs.tables.deathLog.data[i];
			Event("kill " + gs.tables.deathLog.ids[i], () => $"kill feed: {Login(gs, log.killerUserId)} killed {Login(gs, log.victimUserId)} ({log.dmgType}{(log.isHeadShot ? ", headshot" : "")}, {gs.items.item.GetCopy(log.weaponItemId).name})");
		}
		for (var i = 0; i < gs.tables.damageMarker.count; i++)
		{
			var marker = gs.tables.damageMarker.data[i];
			Event($"damage marker {marker.avatar} {marker.createdTime}", marker.avatar == avatar, () => $"damage marker: hit from ({marker.damagePosition.X:0.0}, {marker.damagePosition.Y:0.0}, {marker.damagePosition.Z:0.0})");
		}
		for (var i = 0; i < gs.tables.hitIndicator.count; i++)
		{
			var hit = gs.tables.hitIndicator.data[i];
			Event($"hit indicator {gs.tables.hitIndicator.ids[i]} {hit.createdTime}", hit.shooter == avatar, () => "hit indicator" + (gs.tables.damageMarker.TryGetCopy(gs.tables.hitIndicator.ids[i], out var m) ? ": avatar " + m.avatar + " hit" : ""));
		}
	}

	// What the HUD's display scripts show, each line when it changes: the battle info, the weapon
	// panel, the ammo counts, the health window, the reload and endurance indicators (their fill,
	// sampled with the avatar), the hit and kill indicators' flashes, the sight (its arms, colour and
	// out-of-range distance), the stats window (each team's rows of name, score, kills, deaths and
	// assists, the time left), the connection lost message, the bad connection icon, the badges
	// RewardManager shows (each named after its sprite; "none" once the row has faded) and the
	// minimap's markers (each named after its prefab's marker type, with its place on the minimap
	// while shown; sampled with the avatar).
	static void ObserveHud(bool sample)
	{
		const string h = "HUD Canvas/";
		bool Shown(string path) => Find(h + path)?.GetComponent<CanvasGroup>().alpha > 0;
		if (TextAt(h + "BattleInfo/MapDescriptionText") is string description && description != "")
			Show("battle info", $"{TextAt(h + "BattleInfo/MapNameText")}, {description}");
		Show("weapon panel", Shown("WeaponInfoPanel") ? TextAt(h + "WeaponInfoPanel/WeaponName") : "hidden");
		Show("ammo", Shown("WeaponAmmo") ? $"{TextAt(h + "WeaponAmmo/WeaponAmmoInClip")}/{TextAt(h + "WeaponAmmo/WeaponAmmoInInventory")}" : "hidden");
		Show("health window", Shown("HealthWindow") ? $"health {TextAt(h + "HealthWindow/HealthText")}, armor {TextAt(h + "HealthWindow/ArmorText")}" : "hidden");
		foreach (var (key, path) in new[] { ("reload indicator", "ReloadIndicator"), ("endurance indicator", "EnduranceIndicator") })
			if (sample || !Shown(path))
				Show(key, Shown(path) ? $"{Find(h + path + "/Progress").GetComponent<Image>().fillAmount:0%}" : "hidden");
		Show("hit indicator flash", Shown("HitIndicator") ? "shown" : "hidden");
		Show("kill indicator flash", Shown("KillIndicator") ? "shown" : "hidden");
		var arms = new[] { "Image", "ImageCircle" }.FirstOrDefault(a => Find(h + "Sight/Up/" + a)?.GetComponent<Image>().enabled == true);
		var color = new[] { ("white", Color.white), ("green", Color.green), ("red", Color.red), ("yellow", Color.yellow) }.FirstOrDefault(c => Find(h + "Sight/Up/Image")?.GetComponent<Image>().color == c.Item2).Item1;
		Show("sight", !Shown("Sight") ? "hidden" : (arms == null ? "no arms" : (arms == "Image" ? "lines, " : "circles, ") + color)
			+ (Find(h + "Sight/OutOfRangeIndicator")?.GetComponent<CanvasRenderer>().GetAlpha() > 0 ? $", out of range by {TextAt(h + "Sight/OutOfRangeIndicator/OutOfRangeIndicatorText")} m" : ""));
		Show("stats window", !Shown("StatsWindow") ? "closed" : string.Concat(new[] { 1, 2 }.Select(t => $"Team{t}: " + string.Join(", ", Enumerable.Range(1, 6)
			.Select(i => string.Join(" ", Enumerable.Range(0, 5).Select(c => TextAt(h + $"StatsWindow/Team{t}/Players/Player{i}/Child{c}/Child0")))).Where(row => row.Trim() != "")) + "; "))
			+ $"{TextAt(h + "StatsWindow/TimeLeft")} {TextAt(h + "StatsWindow/TimeLeftStatic")}");
		Show("connection lost message", Find(h + "ConnectionLostMessage") != null ? $"\"{TextAt(h + "ConnectionLostMessage/Text")}\"" : "hidden");
		var icons = string.Join(", ", new[] { ("PacketLoss", "packet loss"), ("HighPing", "high ping"), ("LowFps", "low fps") }
			.Where(i => Find(h + "BadConnection/" + i.Item1)?.GetComponent<Image>().color.a > 0).Select(i => i.Item2));
		Show("bad connection icon", icons == "" ? "hidden" : icons);
		var badges = Find("HUD Canvas")?.GetComponentsInChildren<AchievementObject>().Select(b => b.name).ToList();
		Show("badges", badges?.Count > 0 ? string.Join(", ", badges) : "none");
		var markers = Find(h + "MiniMap/MiniMapImage")?.GetComponentsInChildren<MiniMapMarker>().Select(m => (kind: m.name.Replace("MiniMapMarker", "").Replace("(Clone)", ""),
			shown: m.GetComponents<Image>().FirstOrDefault()?.enabled == true, at: m.transform.localPosition)).OrderBy(m => m.kind).ToList() ?? new List<(string, bool, Vector3)>();
		var kinds = string.Join(", ", markers.Select(m => m.kind + m.shown));
		if (sample || kinds != markerKinds)
			Show("minimap markers", markers.Count == 0 ? "none" : string.Join(", ", markers.Select(m => m.kind + (m.shown ? $" at ({(int)Math.Round(m.at.x)}, {(int)Math.Round(m.at.y)})" : " hidden"))));
		markerKinds = kinds;
	}

	static string markerKinds;

	// The match's end on the HUD: the pause window, the kick window's text, and the results screen
	// (win or lose, the teams' points, each player's line, the reward panels with their level bars
	// once their counts settle, the level-up window, the continue button's label).
	static void ObserveEnd()
	{
		Show("pause window", GameMatch.instance?.pauseMode == true && Find("HUD Canvas/PausePanel*/ConfirmWindow*")?.GetComponent<CanvasGroup>().alpha > 0 ? "Leave the match? [Yes] [No]" : "closed");
		var menu = "HUD Canvas/PausePanel*/Main*/";
		Show("pause menu", Find(menu)?.GetComponent<CanvasGroup>().alpha > 0 ? $"quality {TextAt(menu + "GraphicsLevelSlider*/HandleSlideArea*/Handle*/Text*")}, sensitivity "
			+ $"{TextAt(menu + "MouseSensSliderX*/HandleSlideArea*/Handle*/Text*")} {TextAt(menu + "MouseSensSliderY*/HandleSlideArea*/Handle*/Text*")} [Continue] [Main menu]" : "closed");
		Show("kick window", Find("HUD Canvas/KickWindow/KickMessage")?.activeSelf == true ? TextAt("HUD Canvas/KickWindow/KickMessage/Text") is string kick && kick != "" ? $"\"{kick}\"" : "shown" : "closed");
		var r = "HUD Canvas/MatchResultScreen/MatchResultWindow(Clone)/";
		if (Find(r) == null)
			return;
		Show("results", Find(r + "MatchResultLabelObject/Win")?.activeSelf == true ? "Win" : Find(r + "MatchResultLabelObject/Lose")?.activeSelf == true ? "Lose" : "none");
		var teams = $"{TextAt(r + "TeamResultsObject/AlliesPointsText")}:{TextAt(r + "TeamResultsObject/EnemiesPointsText")}";
		Show("results teams", teams == ":" ? "none" : teams + string.Concat(new[] { "PlayerList1", "PlayerList2" }.Select(list => $"; {list}: " + string.Join(", ",
			Enumerable.Range(0, 6).Select(i => r + list + "/Players/Child" + i).Where(p => !string.IsNullOrEmpty(TextAt(p + "/Name")))
			.Select(p => string.Join(" ", new[] { "Name", "Score", "Kills", "Deaths", "Assists" }.Select(c => TextAt(p + "/" + c))))))));
		foreach (var reward in new[] { "RewardInfoObject", "RewardInfoVipObject" })
		{
			var o = r + "RewardInfoObjects/" + reward + "/";
			Settle(reward, Find(o)?.activeSelf != true || !Find(o).GetComponent<CanvasGroup>().blocksRaycasts ? "none" : $"{TextAt(o + "HeaderText")}: {TextAt(o + "ActiveObjects/CurrencyText")} soft, "
				+ $"{TextAt(o + "ActiveObjects/ExperienceText")} xp, level {TextAt(o + "ActiveObjects/LevelProgressbarObject/Text")}"
				+ (Find(o + "ActiveObjects")?.GetComponent<CanvasGroup>().alpha < 1 ? " (not active)" : "") + (Find(o + "PlayAdvertisementButton")?.GetComponent<CanvasGroup>().alpha > 0 ? " [ad button]" : ""));
		}
		Show("level-up window", TextAt("HUD Canvas/LevelUpWindow(Clone)/Bg/ReceivedLevelText") is string level && level != "" ? "level " + level : "closed");
		Show("results button", TextAt(r + "ContinueButton/Text") is string label && label != "" ? label : "none");
	}

	static readonly Dictionary<string, (string text, double since)> settling = new Dictionary<string, (string, double)>();

	// Shows text once it has stayed the same for a second (a count running up is not said).
	static void Settle(string key, string text)
	{
		var now = clock.Elapsed.TotalSeconds;
		if (!settling.TryGetValue(key, out var last) || last.text != text)
			settling[key] = last = (text, now);
		if (now - last.since >= 1)
			Show(key, text);
	}

	// Each new entity of the tables that show grenades, explosions, traps, drops, pickups, zombies
	// and QTE fights, once.
	static void ObserveEntities(GameState gs, ulong avatar)
	{
		string At(ulong id) => gs.tables.transformation.TryGetCopy(id, out var t) ? $" at ({t.position.X:0.0}, {t.position.Y:0.0}, {t.position.Z:0.0})" : "";
		foreach (var (name, ids, count) in new (string, ulong[], int)[] { ("grenade", gs.tables.grenade.ids, gs.tables.grenade.count), ("mine", gs.tables.mine.ids, gs.tables.mine.count),
			("beacon", gs.tables.beacon.ids, gs.tables.beacon.count), ("drop", gs.tables.drop.ids, gs.tables.drop.count), ("zombie", gs.tables.zombie.ids, gs.tables.zombie.count) })
			for (var i = 0; i < count; i++)
				Event(name + " " + ids[i], () => $"{name} {ids[i]}{At(ids[i])}");
		for (var i = 0; i < gs.tables.explosionEffect.count; i++)
		{
			var p = gs.tables.explosionEffect.data[i].position;
			Event("explosion " + gs.tables.explosionEffect.ids[i], () => $"explosion at ({p.X:0.0}, {p.Y:0.0}, {p.Z:0.0})");
		}
		for (var i = 0; i < gs.tables.pickupEffect.count; i++)
		{
			var e = gs.tables.pickupEffect.data[i];
			Event("pickup " + gs.tables.pickupEffect.ids[i], () => $"pickup: avatar {e.pickuper} took {e.type} {e.amount}");
		}
		Show("qte", gs.tables.qteFight.TryGetCopy(avatar, out var fight) ? $"fight with {fight.attacker}" : gs.tables.qteResult.Exists(avatar) ? "result" : "none");
	}

	static string ItemName(GameState gs, ulong equipped)
	{
		return gs.items.item.TryGetCopy(gs.tables.equippedItem.GetCopy(equipped).item, out var item) ? item.name : "none";
	}

	static string Login(GameState gs, ulong user)
	{
		return gs.profiles.account.TryGetCopy(user, out var account) ? account.login : user == 0 ? "-" : "user " + user;
	}
}
