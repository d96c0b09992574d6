// Stand-in for the game's lobby server, written for this repository: the lobby's state (the
// project's own UserTables, ItemTables, CardTables, MapTables and the guest keys) and its answers
// to the requests of login and battles; Menu.cs answers the main menu's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Common.Debug;
using Common.Lobby.Protocol;
using ES;

namespace LobbyServer
{
    // The result messages whose table sets the protocol only unpacks: the stand-in packs them.
    // Utility.Pack<T> packs by the static type, so these are sent as their own types.
    sealed class ItemsResult : L2C.GetItemsResult
    {
        public override void PackAdditionalData(BitPacker packer) { TableSetPacker.PackFull(itemTables, packer); }
    }

    sealed class CardsResult : L2C.GetCardsResult
    {
        public override void PackAdditionalData(BitPacker packer) { TableSetPacker.PackFull(cardTables, packer); }
    }

    sealed class MapsResult : L2C.GetMapsResult
    {
        public override void PackAdditionalData(BitPacker packer) { TableSetPacker.PackFull(mapTables, packer); }
    }

    /// <summary>
    /// What a connection knows of its client: the user it signed in as, 0 before.
    /// </summary>
    class Session
    {
        public ulong userId;
    }

    /// <summary>
    /// Sends one reply on the connection the request came from.
    /// </summary>
    interface IReplier
    {
        void Send<T>(T message) where T : Message;
        // ends the connection (after a kick)
        void Close();
    }

    partial class Lobby
    {
        class Guest
        {
            public string key;
            public long restoreSessionKey;
        }

        const ulong SeedUserId = 1;

        readonly object sync = new object();
        readonly string seedPath, statePath;
        readonly ItemTables items = new ItemTables();
        readonly CardTables cards = new CardTables();
        readonly MapTables maps = new MapTables();
        // the seed account's rows, copied for every guest sign-up
        readonly UserTables seedUsers = new UserTables();
        readonly UserTables users = new UserTables();
        readonly Dictionary<ulong, Guest> guests = new Dictionary<ulong, Guest>();
        readonly ulong[] gameServers;

        public Lobby(string seedPath, string statePath, ulong[] gameServers)
        {
            this.seedPath = seedPath;
            this.statePath = statePath;
            this.gameServers = gameServers;

            Editor.Load(items, Path.Combine(seedPath, "items.txt"));
            Editor.Load(cards, Path.Combine(seedPath, "cards.txt"));
            Editor.Load(maps, Path.Combine(seedPath, "maps.txt"));
            Editor.Load(seedUsers, Path.Combine(seedPath, "users.txt"));
            if (!seedUsers.account.Exists(SeedUserId))
                throw new Exception("the seed users.txt has no account " + SeedUserId);

            var stateUsers = Path.Combine(statePath, "users.txt");
            var stateGuests = Path.Combine(statePath, "guests.txt");
            Editor.Load(users, File.Exists(stateUsers) ? stateUsers : Path.Combine(seedPath, "users.txt"));
            LoadGuests(File.Exists(stateGuests) ? stateGuests : Path.Combine(seedPath, "guests.txt"));
        }

        public string Describe()
        {
            return $"{users.account.count} accounts, {items.item.count} items, {items.price.count} prices, {cards.card.count} cards, {maps.map.count} maps";
        }

        /// <summary>
        /// Answers one request and returns the log line's text; a request it does not know gets
        /// no answer.
        /// </summary>
        public string Handle(Session session, Message request, IReplier reply)
        {
            lock (sync)
            {
                switch (request)
                {
                    case C2L.Authorization m: return Authorize(session, m, reply);
                    case C2L.RestoreSession m: return Restore(session, m, reply);
                    case C2L.Ping m:
                        reply.Send(new L2C.Pong { messageId = m.messageId });
                        return "Pong";
                    case C2L.GetServerTime m:
                        var now = DateTime.UtcNow;
                        reply.Send(new L2C.GetServerTimeResult { messageId = m.messageId, dateTime = now });
                        return "GetServerTimeResult " + now.ToString("o");
                    case C2L.GetProfile m: return Profile(session, m, reply);
                    case C2L.GetItems m:
                        reply.Send(new ItemsResult { messageId = m.messageId, result = L2C.TransactionResult.Result.Success, itemTables = items });
                        return $"GetItemsResult Success ({items.item.count} items)";
                    case C2L.GetCards m:
                        reply.Send(new CardsResult { messageId = m.messageId, result = L2C.TransactionResult.Result.Success, cardTables = cards });
                        return $"GetCardsResult Success ({cards.card.count} cards)";
                    case C2L.GetMaps m:
                        reply.Send(new MapsResult { messageId = m.messageId, result = L2C.TransactionResult.Result.Success, mapTables = maps });
                        return $"GetMapsResult Success ({maps.map.count} maps)";
                    case C2L.CurrentMatchInfoRequest m: return CurrentMatchInfo(session, m, reply);
                    case C2L.ToBattle m: return ToBattle(session, m, reply);
                    case C2L.CheckAccountLink m:
                        // guests only: no Google or VK account is ever linked
                        reply.Send(new L2C.CheckAccountLink { messageId = m.messageId, accounts = L2C.CheckAccountLink.AccountType.None });
                        return "CheckAccountLink None";
                    case C2L.GetGameServers m:
                        reply.Send(new L2C.GetGameServersResult { messageId = m.messageId, ips = gameServers });
                        return $"GetGameServersResult {gameServers.Length} servers";
                    case C2L.SetName m: return SetName(session, m, reply);
                    case C2L.GetRandomNames m: return RandomNames(m, reply);
                    case C2L.Equip m: return Equip(session, m, reply);
                    case C2L.Unequip m: return Unequip(session, m, reply);
                    case C2L.Purchase m: return Purchase(session, m, reply);
                    case C2L.RepairPossession m: return Repair(session, m, reply);
                    case C2L.TakeExtractedContent m: return TakeExtracted(session, m, reply);
                    case C2L.GetLeaderboardTop m: return LeaderboardTop(session, m, reply);
                    case C2L.GetLeaderboardRelative m: return LeaderboardRelative(session, m, reply);
                    case C2L.GetLeaderboardRankByScore m: return RankByScore(m, reply);
                    case C2L.GetProfileLevel m: return ProfileLevel(m, reply);
                    case C2L.PurchaseGoogle m:
                        // the store stand-in declines every purchase, so no receipt is ever valid
                        reply.Send(new L2C.PurchaseGoogleResult { messageId = m.messageId, success = false });
                        return "PurchaseGoogleResult false (no receipt is accepted)";
                    case C2L.Link m:
                        reply.Send(new L2C.LinkResult { messageId = m.messageId, result = L2C.TransactionResult.Result.Failure });
                        return $"LinkResult Failure ({m.authorizationType}: no sign-in service here)";
                    case C2L.ToMainMenu m: return ToMainMenu(session, m, reply);
                    case C2L.MatchFinishInfoRequest m: return MatchFinishInfo(m, reply);
                    default:
                        return "not answered by this stand-in";
                }
            }
        }

        string Authorize(Session session, C2L.Authorization m, IReplier reply)
        {
            var result = new L2C.AuthorizationResult { messageId = m.messageId, result = L2C.TransactionResult.Result.Failure };
            string why;
            if (m.authorizationType == C2L.AuthorizationType.GuestSignUp)
            {
                if (string.IsNullOrEmpty(m.key))
                    why = "empty key";
                else
                {
                    ulong userId = SignUp(m.key);
                    var account = users.account.GetCopy(userId);
                    FillSuccess(result, userId, account, true);
                    why = "new account";
                }
            }
            else if (m.authorizationType == C2L.AuthorizationType.GuestSignIn)
            {
                ulong userId;
                Guest guest;
                if (!ulong.TryParse(m.id, out userId) || !guests.TryGetValue(userId, out guest) || !users.account.Exists(userId))
                    why = "unknown user " + m.id;
                else if (guest.key != m.key)
                    why = "wrong key";
                else
                {
                    var account = users.account.GetCopy(userId);
                    account.sessionNum++;
                    account.lastLoginDate = DateTime.UtcNow.Date;
                    users.account.AddReplace(userId, account);
                    FillSuccess(result, userId, account, false);
                    why = "signed in";
                }
            }
            else
                why = m.authorizationType + " is not supported (guests only)";

            if (result.result == L2C.TransactionResult.Result.Success)
            {
                guests[result.userId].restoreSessionKey = result.restoreSessionKey;
                session.userId = result.userId;
                online[result.userId] = reply;
                Save();
            }
            reply.Send(result);
            return $"AuthorizationResult {result.result} user {result.userId} ({why})";
        }

        void FillSuccess(L2C.AuthorizationResult result, ulong userId, Account account, bool isNewUser)
        {
            result.result = L2C.TransactionResult.Result.Success;
            result.isNewUser = isNewUser;
            result.userId = userId;
            result.singupDate = account.singupDate;
            result.sessionNum = account.sessionNum;
            result.restoreSessionKey = Random.Shared.NextInt64(1, long.MaxValue);
        }

        string Restore(Session session, C2L.RestoreSession m, IReplier reply)
        {
            Guest guest;
            bool ok = guests.TryGetValue(m.userId, out guest) && guest.restoreSessionKey != 0 && guest.restoreSessionKey == m.restoreSessionKey;
            if (ok)
            {
                session.userId = m.userId;
                online[m.userId] = reply;
            }
            var result = new L2C.RestoreSessionResult { messageId = m.messageId, result = ok ? L2C.TransactionResult.Result.Success : L2C.TransactionResult.Result.Failure };
            reply.Send(result);
            return $"RestoreSessionResult {result.result} user {m.userId}";
        }

        string Profile(Session session, C2L.GetProfile m, IReplier reply)
        {
            var result = new L2C.GetProfileResult { messageId = m.messageId };
            if (session.userId == 0)
            {
                result.result = L2C.TransactionResult.Result.Failure;
                result.userTables = new UserTables();
            }
            else
            {
                result.result = L2C.TransactionResult.Result.Success;
                result.userTables = RowsOf(users, session.userId, session.userId, null);
            }
            reply.Send(result);
            return $"GetProfileResult {result.result} user {session.userId} ({result.userTables.possession.count} possessions)";
        }

        /// <summary>
        /// A new account: the seed account's rows under new ids, with the guest's key.
        /// </summary>
        ulong SignUp(string key)
        {
            ulong userId = NextId(users.account);
            var now = DateTime.UtcNow.Date;
            var account = seedUsers.account.GetCopy(SeedUserId);
            account.login = "Guest" + userId;
            account.sessionNum = 1;
            account.singupDate = now;
            account.lastLoginDate = now;
            account.nameChangedByUser = false;

            var copy = RowsOf(seedUsers, SeedUserId, userId, users);
            copy.account.Clear();
            copy.account.Add(userId, account);
            users.Merge(copy);
            guests[userId] = new Guest { key = key };
            return userId;
        }

        /// <summary>
        /// The rows of one account: its account, loadouts, possessions and what hangs on them. With
        /// idsFrom set, the rows get new ids past those of idsFrom and belong to account newUserId
        /// (a copy for a new account); otherwise they keep theirs.
        /// </summary>
        static UserTables RowsOf(UserTables from, ulong userId, ulong newUserId, UserTables idsFrom)
        {
            var to = new UserTables();
            var loadoutIds = new Dictionary<ulong, ulong>();
            var possessionIds = new Dictionary<ulong, ulong>();

            Copy(from.account, to.account, (id, c) => id == userId, id => newUserId, (ref Account c) => { });
            Copy(from.loadout, to.loadout, (id, c) => c.account == userId,
                NewIds(idsFrom?.loadout, loadoutIds), (ref Loadout c) => c.account = newUserId);
            Copy(from.possession, to.possession, (id, c) => c.account == userId,
                NewIds(idsFrom?.possession, possessionIds), (ref Possession c) => c.account = newUserId);
            Copy(from.equipped, to.equipped, (id, c) => loadoutIds.ContainsKey(c.loadout),
                NewIds(idsFrom?.equipped, null), (ref Equipped c) => { c.loadout = loadoutIds[c.loadout]; c.possession = Mapped(possessionIds, c.possession); });
            Copy(from.possessionUpgrade, to.possessionUpgrade, (id, c) => possessionIds.ContainsKey(id), id => possessionIds[id], (ref PossessionUpgrade c) => { });
            Copy(from.possessionHealth, to.possessionHealth, (id, c) => possessionIds.ContainsKey(id), id => possessionIds[id], (ref PossessionHealth c) => { });
            Copy(from.fittedWeaponModifier, to.fittedWeaponModifier, (id, c) => possessionIds.ContainsKey(c.weaponPossession),
                NewIds(idsFrom?.fittedWeaponModifier, null),
                (ref FittedWeaponModifier c) => { c.weaponPossession = possessionIds[c.weaponPossession]; c.modifierPossession = Mapped(possessionIds, c.modifierPossession); });
            Copy(from.activeExtractor, to.activeExtractor, (id, c) => c.account == userId,
                NewIds(idsFrom?.activeExtractor, null), (ref ActiveExtractor c) => c.account = newUserId);
            Copy(from.rating, to.rating, (id, c) => id == userId, id => newUserId, (ref Rating c) => { });
            Copy(from.currentSubscriptionStatus, to.currentSubscriptionStatus, (id, c) => id == userId, id => newUserId, (ref CurrentSubscriptionStatus c) => { });
            return to;
        }

        delegate void Change<C>(ref C c);

        static void Copy<C>(Table<C> from, Table<C> to, Func<ulong, C, bool> belongs, Func<ulong, ulong> newId, Change<C> change) where C : IComponent
        {
            var rows = new List<KeyValuePair<ulong, C>>();
            for (int i = 0; i < from.count; i++)
            {
                if (!belongs(from.ids[i], from.data[i]))
                    continue;
                var c = from.data[i];
                change(ref c);
                rows.Add(new KeyValuePair<ulong, C>(newId(from.ids[i]), c));
            }
            foreach (var row in rows.OrderBy(r => r.Key))
                to.Add(row.Key, row.Value);
        }

        // keeps the id when there is no table to count from; otherwise hands out the ids after its
        // last one, noting old -> new in map
        static Func<ulong, ulong> NewIds<C>(Table<C> idsFrom, Dictionary<ulong, ulong> map) where C : IComponent
        {
            ulong next = idsFrom == null ? 0 : NextId(idsFrom);
            return id =>
            {
                ulong newId = idsFrom == null ? id : next++;
                if (map != null)
                    map[id] = newId;
                return newId;
            };
        }

        static ulong Mapped(Dictionary<ulong, ulong> map, ulong id)
        {
            ulong to;
            return map.TryGetValue(id, out to) ? to : id;
        }

        static ulong NextId<C>(Table<C> table) where C : IComponent
        {
            return table.count == 0 ? 1 : table.ids[table.count - 1] + 1;
        }

        void LoadGuests(string path)
        {
            guests.Clear();
            if (!File.Exists(path))
                return;
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts[0].StartsWith("#"))
                    continue;
                guests[ulong.Parse(parts[0])] = new Guest { key = parts[1], restoreSessionKey = parts.Length > 2 ? long.Parse(parts[2]) : 0 };
            }
        }

        // the accounts and guest keys, written whole after every change and read back at start
        void Save()
        {
            Directory.CreateDirectory(statePath);
            var usersPath = Path.Combine(statePath, "users.txt");
            Editor.Save(users, usersPath + ".tmp");
            File.Move(usersPath + ".tmp", usersPath, true);

            var lines = new List<string> { "# lobby stand-in state: user id, guest key, restore session key" };
            lines.AddRange(guests.OrderBy(g => g.Key).Select(g => g.Key + " " + g.Value.key + " " + g.Value.restoreSessionKey));
            var guestsPath = Path.Combine(statePath, "guests.txt");
            File.WriteAllLines(guestsPath + ".tmp", lines);
            File.Move(guestsPath + ".tmp", guestsPath, true);
        }
    }
}
