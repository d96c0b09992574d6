// The host's part of a match (see Program.cs): the objects of a map's scene, built when the client
// loads it; the scripts the HUD prefabs carry; held keys and mouse moves as InputController reads
// them; and the lines it prints from the client's match state.
//
//   --hold NAME=SECONDS[@AT]   hold the key NAME (a KeyCode: W, A, S, D, T, K, Mouse0, ...) or the
//                              input button NAME (Jump, Aim, Shoot, Reload, Grenade, Knife, Strafe,
//                              FirstAidKit) for SECONDS, from AT
//   --mouse DX,DY[@AT]         move the mouse by DX, DY pixels in one frame
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Game;
using GameClient;
using GameClient.Map;
using GameClient.Managers.Game;
using GameClient.UI.HUD;
using UnityEngine;
using UnityEngine.UI;
using ES;
using DeathLog = GameClient.UI.HUD.DeathLog;
using SpawnPoint = GameClient.Map.SpawnPoint;
using SpawnZone = GameClient.Map.SpawnZone;

static partial class Program
{
	static readonly List<((string name, double seconds), double at)> holds = new List<((string, double), double)>();
	static readonly List<(Vector2 delta, double at)> mouseMoves = new List<(Vector2, double)>();
	static readonly Dictionary<string, double> held = new Dictionary<string, double>();
	static double nextSample;

	static bool MatchOption(string[] args, ref int i)
	{
		switch (args[i])
		{
			case "--hold": holds.Add(At(args[++i], s => (s.Substring(0, s.IndexOf('=')), double.Parse(s.Substring(s.IndexOf('=') + 1))))); return true;
			case "--mouse": mouseMoves.Add(At(args[++i], s => new Vector2(float.Parse(s.Split(',')[0]), float.Parse(s.Split(',')[1])))); return true;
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

	// The HUD canvas (Prefabs/UI/HUD/Canvas) with the scripts the match's code needs on it: the ones
	// it reaches through their static instance (the pickup and sniper indicators InputController
	// reads, the kill message, the kick window, the kill feed with its lines), and the ones that
	// request the respawns (StartMatch, the Announcer's countdown).
	static void PrepareHud()
	{
		var hud = UnityEngine.Resources.Load<GameObject>("Prefabs/UI/HUD/Canvas").transform;
		foreach (var t in new[] { typeof(StartMatch), typeof(Announcer), typeof(PickupIndicator), typeof(SniperShootIndicator), typeof(KillMessage), typeof(KickWindow), typeof(DeathLog) })
			hud.Find(t.Name).gameObject.AddComponent(t);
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
		GameServer.MapData.Load(Path.Combine(UnityEngine.Resources.root, "content", "scenes", map, map + "_mapdata.txt"), state, new MatchStateTables(), new Common.Game.Physics.PhyDescTables());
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
			var point = Make("SpawnPoint", objects[4 + state.spawnZone.ids.Take(state.spawnZone.count).ToList().IndexOf(row.spawnZone)].transform, typeof(SpawnPoint));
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
		Say($"{map} scene built: camera, tracers, minimap, map description, {state.spawnZone.count} spawn zones with {state.spawnPoint.count} points, {state.zombieSpawnPoint.count} zombie spawn points");
	}

	// What the client's match state shows, each line when it changes: the match's mode and time,
	// the local avatar (position, look, move state, health, weapon and ammo, grenades), the
	// Announcer's text (respawn countdown), the death camera, the score, and each new kill, damage
	// marker and hit indicator. Position and ammo are sampled twice a second.
	static void ObserveMatch()
	{
		var match = GameMatch.instance;
		if (match == null || match.gamestate == null)
			return;
		var gs = match.gamestate;
		var now = clock.Elapsed.TotalSeconds;
		if (gs.matchState.matchState.TryGetCopy(1, out var ms) && gs.Time > 0)
		{
			var left = Math.Max(0, ms.matchModeSwitchTime - gs.Time) / GameState.HZ;
			Show("match", $"{ms.matchMode}" + (ms.matchMode == MatchMode.Gameplay ? $", {left / 10 * 10 + 10} s left" : ms.matchMode == MatchMode.Frozen ? $", {left + 1} s" : "")
				+ $", teams {gs.matchState.teamScore.GetCopy(1).score}:{gs.matchState.teamScore.GetCopy(2).score}");
		}
		Show("announcer", Find("HUD Canvas/Announcer")?.GetComponent<CanvasGroup>().alpha > 0 ? TextAt("HUD Canvas/Announcer/Text") : "none");
		Show("death camera", match.GetAvatarManager().deathCamera != null ? "on" : "off");
		if (match.localClientID != 0 && gs.matchState.liveScore.TryGetCopy(match.localClientID, out var score))
			Show("score", $"{score.score}, kills {score.kills}, deaths {score.deaths}, shots {score.shots}, hits {score.hits}");
		var avatar = match.localAvatarID;
		if (now >= nextSample || !shown.ContainsKey("avatar") || (avatar == 0) != (shown["avatar"] == "none"))
		{
			nextSample = now + 0.5;
			if (avatar != 0 && gs.tables.transformation.TryGetCopy(avatar, out var t))
			{
				var look = gs.tables.look.GetCopy(avatar);
				var cs = gs.tables.characterState.GetCopy(avatar);
				Show("avatar", $"{avatar} team {gs.tables.avatar.GetCopy(avatar).team} at ({t.position.X:0.0}, {t.position.Y:0.0}, {t.position.Z:0.0}) yaw {t.rotationAngle:0} pitch {look.pitch:0}, {cs.move} {cs.body} {cs.aim}"
					+ (gs.tables.characterController.GetCopy(avatar).isOnGround ? "" : " in the air"));
				var weapon = gs.tables.currentWeapon.GetCopy(avatar).weapon;
				var ammo = gs.tables.weaponAmmo.GetCopy(weapon);
				var grenades = gs.tables.grenadeBag.count > 0 ? gs.tables.grenadeBag.data.Take(gs.tables.grenadeBag.count).Where((b, i) => gs.tables.equippedItem.GetCopy(gs.tables.grenadeBag.ids[i]).avatar == avatar).Sum(b => b.amount) : 0;
				Show("weapon", $"{ItemName(gs, weapon)} {ammo.ammoInClip}/{ammo.ammoInInventory}" + (gs.tables.reloading.GetCopy(weapon).state != 0 ? " reloading" : "")
					+ (gs.tables.changingWeapon.GetCopy(weapon).state != 0 ? " changing" : "") + $", grenades {grenades}, knife {gs.tables.knifeState.GetCopy(avatar).state}");
			}
			else
				Show("avatar", "none");
		}
		if (avatar != 0 && gs.tables.health.TryGetCopy(avatar, out var health))
			Show("health", $"{health.hp}/{health.maxHp}");
		for (var i = 0; i < gs.tables.deathLog.count; i++)
		{
			var log = gs.tables.deathLog.data[i];
			Once("kill " + gs.tables.deathLog.ids[i], true, () => $"kill feed: {Login(gs, log.killerUserId)} killed {Login(gs, log.victimUserId)} ({log.dmgType}{(log.isHeadShot ? ", headshot" : "")}, {gs.items.item.GetCopy(log.weaponItemId).name})");
		}
		for (var i = 0; i < gs.tables.damageMarker.count; i++)
		{
			var marker = gs.tables.damageMarker.data[i];
			Once($"damage marker {marker.avatar} {marker.createdTime}", marker.avatar == avatar, () => $"damage marker: hit from ({marker.damagePosition.X:0.0}, {marker.damagePosition.Y:0.0}, {marker.damagePosition.Z:0.0})");
		}
		for (var i = 0; i < gs.tables.hitIndicator.count; i++)
		{
			var hit = gs.tables.hitIndicator.data[i];
			Once($"hit indicator {gs.tables.hitIndicator.ids[i]} {hit.createdTime}", hit.shooter == avatar, () => $"hit indicator: a hit on {(gs.tables.damage.TryGetCopy(gs.tables.hitIndicator.ids[i], out var d) ? "avatar " + d.victimAvatar : "something")}");
		}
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
