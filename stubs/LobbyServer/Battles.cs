// Stand-in for the game's lobby server, written for this repository: the battle requests. The
// lobby puts its players into matches of the game server stand-in (stubs/GameServer), which runs in
// this process, so accounts, session keys and results pass without another protocol.
using System;
using System.Linq;
using Common;
using Common.Lobby.Protocol;

namespace LobbyServer
{
	partial class Lobby
	{
		/// <summary>
		/// The game server stand-in the battles go to; none, and ToBattle finds no server.
		/// </summary>
		public GameServer.Server GameServer { get; set; }

		/// <summary>
		/// A match on the map asked for, or when none is asked for, on the first map the account's
		/// level allows. A map that is unknown or above the level gets SceneDoesNotMatch with the
		/// match of that first map, which the client plays instead; a player still in a match goes
		/// back to it.
		/// </summary>
		string ToBattle(Session session, C2L.ToBattle m, IReplier reply)
		{
			var result = new L2C.ToBattleResult { messageId = m.messageId, map = "", serverAdress = "" };
			var pings = string.Join(", ", m.pingAddr.Select((a, i) => $"{new System.Net.IPAddress((long)(a >> 16))}:{a & 0xffff} {m.pingMs[i]} ms"));
			var asked = $"ToBattle(map \"{m.map}\", pings [{pings}])";
			var level = Level(session.userId);
			var weapon = users.equipped.First(e => e.slot == EquipmentSlot.Weapon && users.loadout.GetCopy(e.loadout).account == session.userId);
			var allowed = maps.mapRequiredPlayerLevel.ids.Take(maps.mapRequiredPlayerLevel.count)
				.Where(id => maps.mapRequiredPlayerLevel.GetCopy(id).level <= level && maps.map.Exists(id))
				.Select(id => maps.map.GetCopy(id).name).Where(name => GameServer?.HasMap(name) == true).ToList();
			if (session.userId == 0)
				result.result = L2C.ToBattleResult.Result.UserWithIdNotFound;
			else if (weapon != 0 && LeaseOver(users.equipped.GetCopy(weapon).possession))
				result.result = L2C.ToBattleResult.Result.WeaponLeaseExpired;
			else if (allowed.Count == 0)
				result.result = L2C.ToBattleResult.Result.CouldNotFindFreeGameServer;
			else
			{
				var map = allowed.Contains(m.map) ? m.map : allowed[0];
				var player = GameServer.Join(map, session.userId, RowsOf(users, session.userId, session.userId, null), items, cards);
				result.map = player.match.map.name;
				result.result = string.IsNullOrEmpty(m.map) || m.map == result.map ? L2C.ToBattleResult.Result.Success : L2C.ToBattleResult.Result.SceneDoesNotMatch;
				result.serverAdress = GameServer.address;
				result.serverPort = GameServer.port;
				result.matchId = player.match.id;
				result.sessionKey = player.sessionKey;
			}
			reply.Send(result);
			return $"{asked} -> ToBattleResult {result.result} map \"{result.map}\" server {result.serverAdress}:{result.serverPort} match {result.matchId} session {result.sessionKey} (user {session.userId}, level {level})";
		}

		string CurrentMatchInfo(Session session, C2L.CurrentMatchInfoRequest m, IReplier reply)
		{
			var matchId = session.userId == 0 || GameServer == null ? 0 : GameServer.MatchOf(session.userId);
			reply.Send(new L2C.CurrentMatchInfoResult { messageId = m.messageId, matchId = matchId });
			return "CurrentMatchInfoResult matchId " + matchId;
		}

		// whether the possession is of an item only leased (a bundle gives it with a leaseDuration)
		// and its expireTime has passed
		bool LeaseOver(ulong possession)
		{
			var p = users.possession.GetCopy(possession);
			return p.expireTime <= DateTime.UtcNow && items.bundleContent.Any(c => c.item == p.item && c.leaseDuration > 0);
		}

		// the amount of the account's possession of the item in category "level"
		int Level(ulong userId)
		{
			var category = items.category.First(c => c.name == "level");
			var item = items.categoryMembership.First(c => c.category == category);
			var possession = users.possession.First(p => p.account == userId && p.item == items.categoryMembership.GetCopy(item).item);
			return possession == 0 ? 0 : (int)users.possession.GetCopy(possession).amount;
		}
	}
}
