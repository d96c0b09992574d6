// Stand-in for the game's lobby server, written for this repository: its answers to the main menu's
// requests (name, loadout, purchases, repair, extractors, leaderboards, store receipts and links),
// each computed from the request, the account's rows in UserTables and the ItemTables catalog, and
// kept under --state. Battles are answered in Lobby.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Common.Lobby;
using Common.Lobby.Protocol;
using ES;

namespace LobbyServer
{
    partial class Lobby
    {
        // free renames are counted by Account.freeNameChangesCount; after them a rename costs this
        // much hard currency (the client's profile screen asks for it)
        const int NameChangeHardCost = 25;

        // the tables of finished matches, by match id; the match answers store them here
        readonly Dictionary<ulong, L2C.MatchFinishTable> finishedMatches = new Dictionary<ulong, L2C.MatchFinishTable>();
        string[] randomNames;

        string SetName(Session session, C2L.SetName m, IReplier reply)
        {
            var name = Common.Utility.FixInputName(m.name ?? "");
            var account = session.userId == 0 ? default(Account) : users.account.GetCopy(session.userId);
            string why = session.userId == 0 ? "not signed in" : name.Length == 0 ? "empty name"
                : users.account.Any(a => string.Equals(a.login, name, StringComparison.OrdinalIgnoreCase)) ? "name taken"
                : account.freeNameChangesCount == 0 && !Pay(session.userId, ItemId("hard_currency"), NameChangeHardCost) ? "too little hard currency" : null;
            bool ok = why == null;
            if (ok)
            {
                why = account.login + " -> " + name + (account.freeNameChangesCount == 0 ? $" for {NameChangeHardCost} hard" : "");
                account.login = name;
                account.nameChangedByUser = true;
                account.freeNameChangesCount = Math.Max(0, account.freeNameChangesCount - 1);
                users.account.AddReplace(session.userId, account);
                Save();
            }
            var result = Result(ok);
            reply.Send(new L2C.SetNameResult { messageId = m.messageId, result = result });
            return $"SetNameResult {result} ({why})";
        }

        string RandomNames(C2L.GetRandomNames m, IReplier reply)
        {
            if (randomNames == null)
                randomNames = File.ReadAllLines(Path.Combine(seedPath, "names.txt")).Select(n => n.Trim()).Where(n => n.Length > 0 && !n.StartsWith("#")).ToArray();
            var names = randomNames.Where(n => !users.account.Any(a => a.login == n)).OrderBy(n => Random.Shared.Next()).Take(5).ToArray();
            reply.Send(new L2C.GetRandomNamesResult { messageId = m.messageId, names = names });
            return "GetRandomNamesResult " + string.Join(", ", names);
        }

        string Equip(Session session, C2L.Equip m, IReplier reply)
        {
            var possession = new Possession();
            var loadout = new Loadout();
            string why = null;
            if (!users.possession.TryGetCopy(m.possession, ref possession) || possession.account != session.userId || session.userId == 0)
                why = "possession " + m.possession + " is not the account's";
            else if (!users.loadout.TryGetCopy(m.loadout, ref loadout) || loadout.account != session.userId)
                why = "loadout " + m.loadout + " is not the account's";
            else if (m.slot == EquipmentSlot.None || (items.item.GetCopy(possession.item).slotMask & m.slot) != m.slot)
                why = items.item.GetCopy(possession.item).name + " does not go into " + m.slot;
            else if (LeaseOver(m.possession))
                why = items.item.GetCopy(possession.item).name + "'s lease is over";
            var result = new L2C.EquipResult { messageId = m.messageId, result = Result(why == null) };
            if (why == null)
            {
                var id = users.equipped.First(e => e.loadout == m.loadout && e.slot == m.slot);
                result.equippedId = id == 0 ? NextId(users.equipped) : id;
                Functions.EquipPossession(users, result.equippedId, m.loadout, m.possession, m.slot);
                Save();
                why = items.item.GetCopy(possession.item).name + " in " + m.slot;
            }
            reply.Send(result);
            return $"EquipResult {result.result} ({why})";
        }

        string Unequip(Session session, C2L.Unequip m, IReplier reply)
        {
            var loadout = new Loadout();
            bool ok = session.userId != 0 && users.loadout.TryGetCopy(m.loadout, ref loadout) && loadout.account == session.userId
                && users.equipped.Any(e => e.loadout == m.loadout && e.slot == m.slot);
            if (ok)
            {
                Functions.UnequipPossession(users, m.loadout, m.slot);
                Save();
            }
            reply.Send(new L2C.UnequipResult { messageId = m.messageId, result = Result(ok) });
            return $"UnequipResult {Result(ok)} ({m.slot}{(ok ? " emptied" : " holds nothing of the account")})";
        }

        string Purchase(Session session, C2L.Purchase m, IReplier reply)
        {
            var result = new L2C.BuyBundleResult { messageId = m.messageId, result = L2C.BuyBundleResult.Result.Failure };
            var price = new Price();
            string why = null;
            if (session.userId == 0 || !items.price.TryGetCopy(m.price, ref price) || m.amount < 1)
                why = "no price " + m.price;
            var requirements = Rows(items.bundleRequirement, r => r.bundle == price.bundle);
            var costs = Rows(items.priceContent, c => c.price == m.price);
            why = why ?? requirements.Where(r => !Meets(Amount(session.userId, r.item), r.comparisonOperator, r.amount))
                .Select(r => $"needs {items.item.GetCopy(r.item).name} {r.comparisonOperator} {r.amount}").FirstOrDefault()
                ?? costs.Where(c => Amount(session.userId, c.currency) < c.amount * m.amount)
                .Select(c => $"too little {items.item.GetCopy(c.currency).name}: {Amount(session.userId, c.currency)} < {c.amount * m.amount}").FirstOrDefault();
            if (why == null)
            {
                foreach (var cost in costs)
                    Pay(session.userId, cost.currency, cost.amount * m.amount);
                result.ItemAmount = Give(session.userId, price.bundle, m.amount);
                result.result = L2C.BuyBundleResult.Result.Success;
                Save();
                var upgrades = Rows(items.bundleUpgrade, u => u.bundle == price.bundle).Select(u => $", {items.item.GetCopy(u.item).name} level {u.level}");
                var subscription = users.currentSubscriptionStatus.Exists(session.userId) && items.bundleSubscriptionStatusContent.Exists(price.bundle)
                    ? $", subscription {users.currentSubscriptionStatus.GetCopy(session.userId).status} until {users.currentSubscriptionStatus.GetCopy(session.userId).expireTime:u}" : "";
                why = $"{items.bundle.GetCopy(price.bundle).name} x{m.amount} for {Describe(costs.Select(c => new L2C.ItemAmount { item = c.currency, amount = c.amount * m.amount }).ToArray())}: "
                    + Describe(result.ItemAmount) + string.Concat(upgrades) + subscription;
            }
            reply.Send(result);
            return $"BuyBundleResult {result.result} ({why})";
        }

        string Repair(Session session, C2L.RepairPossession m, IReplier reply)
        {
            var possession = new Possession();
            var health = new PossessionHealth { health = 100 };
            var repairItem = new RepairItem { repairCost = 1 };
            bool ok = session.userId != 0 && users.possession.TryGetCopy(m.possession, ref possession) && possession.account == session.userId;
            users.possessionHealth.TryGetCopy(m.possession, ref health);
            items.repairItem.TryGetCopy(possession.item, ref repairItem);
            // the client's repair offer: the item's repair cost for each missing health point
            int cost = repairItem.repairCost * (100 - health.health);
            ok = ok && Pay(session.userId, ItemId("soft_currency"), cost);
            if (ok)
            {
                users.possessionHealth.AddReplace(m.possession, new PossessionHealth { health = 100 });
                Save();
            }
            reply.Send(new L2C.RepairPossessionResult { messageId = m.messageId, success = ok });
            return $"RepairPossessionResult {ok} (health {health.health} -> {(ok ? 100 : health.health)} for {cost} soft)";
        }

        string TakeExtracted(Session session, C2L.TakeExtractedContent m, IReplier reply)
        {
            var result = new L2C.TakeExtractedContentResult { messageId = m.messageId, result = L2C.TakeExtractedContentResult.Result.Failure };
            var extractor = new ActiveExtractor();
            string why = null;
            if (session.userId == 0 || !users.activeExtractor.TryGetCopy(m.extractor, ref extractor) || extractor.account != session.userId)
                why = "no extractor " + m.extractor;
            // a forcible take pays one hard currency for each started hour left past the free time,
            // as the client's chest screen counts it
            var left = extractor.endTime - DateTime.UtcNow - Functions.GetExtractFreeTime(users, session.userId, ItemId("level"));
            int cost = left > TimeSpan.Zero ? (int)Math.Ceiling(left.TotalHours) : 0;
            if (why == null && cost > 0 && !(m.forcibly && Pay(session.userId, ItemId("hard_currency"), cost)))
                why = m.forcibly ? "too little hard currency" : "not extracted yet";
            if (why == null)
            {
                users.activeExtractor.Delete(m.extractor);
                // an extracted item gives the content of the bundle of its name
                result.ItemAmount = Give(session.userId, items.bundle.First(b => b.name == items.item.GetCopy(extractor.extract).name), 1);
                result.result = L2C.TakeExtractedContentResult.Result.Success;
                Save();
                why = Describe(result.ItemAmount) + (cost > 0 ? $" for {cost} hard" : "");
            }
            reply.Send(result);
            return $"TakeExtractedContentResult {result.result} ({why})";
        }

        // the accounts of a league by score, best first
        List<(ulong id, string name, int score)> League(ulong league)
        {
            var rows = new List<(ulong id, string name, int score)>();
            for (int i = 0; i < users.rating.count; i++)
                if (users.rating.data[i].league == league && users.account.Exists(users.rating.ids[i]))
                    rows.Add((users.rating.ids[i], users.account.GetCopy(users.rating.ids[i]).login, users.rating.data[i].score));
            return rows.OrderByDescending(r => r.score).ThenBy(r => r.id).ToList();
        }

        string LeaderboardTop(Session session, C2L.GetLeaderboardTop m, IReplier reply)
        {
            var league = League(m.league);
            var top = league.Take(30).ToList();
            var own = new Rating();
            users.rating.TryGetCopy(session.userId, ref own);
            int at = league.FindIndex(r => r.id == session.userId);
            reply.Send(new L2C.GetLeaderboardTopResult { messageId = m.messageId, ids = top.Select(r => r.id).ToArray(), names = top.Select(r => r.name).ToArray(),
                scores = top.Select(r => r.score).ToArray(), rank = at < 0 ? -1 : at + 1, score = own.score });
            return $"GetLeaderboardTopResult league {m.league}: {string.Join(", ", top.Select(r => r.name + " " + r.score))}";
        }

        string LeaderboardRelative(Session session, C2L.GetLeaderboardRelative m, IReplier reply)
        {
            var own = new Rating();
            users.rating.TryGetCopy(session.userId, ref own);
            var league = League(own.league);
            var near = league.Skip(Math.Max(0, league.FindIndex(r => r.id == session.userId) - 5)).Take(11).ToList();
            reply.Send(new L2C.GetLeaderboardRelativeResult { messageId = m.messageId, ids = near.Select(r => r.id).ToArray(), names = near.Select(r => r.name).ToArray(), scores = near.Select(r => r.score).ToArray() });
            return $"GetLeaderboardRelativeResult league {own.league}: {near.Count} accounts";
        }

        string RankByScore(C2L.GetLeaderboardRankByScore m, IReplier reply)
        {
            long rank = League(m.league).Count(r => r.score > m.topScore);
            reply.Send(new L2C.GetLeaderboardRankByScoreResult { messageId = m.messageId, result = L2C.TransactionResult.Result.Success, rank = rank });
            return $"GetLeaderboardRankByScore league {m.league}, score {m.topScore}: rank {rank}";
        }

        string ProfileLevel(C2L.GetProfileLevel m, IReplier reply)
        {
            int level = Amount(m.userId, ItemId("level"));
            reply.Send(new L2C.GetProfileLevelResult { messageId = m.messageId, level = level });
            return $"GetProfileLevelResult user {m.userId} level {level}";
        }

        string ToMainMenu(Session session, C2L.ToMainMenu m, IReplier reply)
        {
            var left = Leave(session.userId);
            var own = RowsOf(users, session.userId, session.userId, null);
            reply.Send(new L2C.ToMainMenuResult { messageId = m.messageId, success = session.userId != 0, possesion = own.possession, possesionHealth = own.possessionHealth });
            var health = string.Join(", ", Enumerable.Range(0, own.possessionHealth.count).Select(i => $"{own.possessionHealth.ids[i]}: {own.possessionHealth.data[i].health}"));
            return $"ToMainMenuResult {session.userId != 0} ({own.possession.count} possessions, health {health}){left}";
        }

        string MatchFinishInfo(C2L.MatchFinishInfoRequest m, IReplier reply)
        {
            L2C.MatchFinishTable table;
            if (!finishedMatches.TryGetValue(m.matchId, out table))
                table = new L2C.MatchFinishTable { matchId = m.matchId, success = false, matchFinishUserInfo = new Table<MatchFinishUserInfo>() };
            table.messageId = m.messageId;
            reply.Send(table);
            return $"MatchFinishTable match {m.matchId} success {table.success}";
        }

        static L2C.TransactionResult.Result Result(bool ok)
        {
            return ok ? L2C.TransactionResult.Result.Success : L2C.TransactionResult.Result.Failure;
        }

        ulong ItemId(string category)
        {
            var id = items.category.First(c => c.name == category);
            return items.categoryMembership.GetCopy(items.categoryMembership.First(c => c.category == id)).item;
        }

        int Amount(ulong user, ulong item)
        {
            var id = users.possession.First(p => p.account == user && p.item == item);
            return id == 0 ? 0 : users.possession.GetCopy(id).amount;
        }

        static bool Meets(int have, BundleRequirementComparisonOperator op, int amount)
        {
            return op == BundleRequirementComparisonOperator.Equal ? have == amount
                : op == BundleRequirementComparisonOperator.LessOrEqual ? have <= amount : have >= amount;
        }

        bool Pay(ulong user, ulong item, int amount)
        {
            if (Amount(user, item) < amount)
                return false;
            if (amount > 0)
                users.possession.FindFirstAndModify(p => p.account == user && p.item == item, (ref Possession p) => p.amount -= amount);
            return true;
        }

        /// <summary>
        /// Gives the content of a bundle times n: its items (a lease runs leaseDuration seconds
        /// more), the upgrade levels it sets, the subscription it starts and its rating. A new weapon starts at
        /// upgrade level 1 and a repairable item at full health. Returns the items given.
        /// </summary>
        L2C.ItemAmount[] Give(ulong user, ulong bundle, int n)
        {
            var now = DateTime.UtcNow;
            var given = new List<L2C.ItemAmount>();
            foreach (var content in Rows(items.bundleContent, c => c.bundle == bundle))
            {
                var id = users.possession.First(p => p.account == user && p.item == content.item);
                var possession = id == 0 ? new Possession { account = user, item = content.item } : users.possession.GetCopy(id);
                if (id == 0)
                {
                    id = NextId(users.possession);
                    if (items.weapon.Exists(content.item))
                        users.possessionUpgrade.AddReplace(id, new PossessionUpgrade { level = 1 });
                    if (items.repairItem.Exists(content.item))
                        users.possessionHealth.AddReplace(id, new PossessionHealth { health = 100 });
                }
                int limit = items.item.GetCopy(content.item).possessionLimit;
                possession.amount = limit > 0 ? Math.Min(limit, possession.amount + content.amount * n) : possession.amount + content.amount * n;
                if (content.leaseDuration > 0)
                    possession.expireTime = (possession.expireTime > now ? possession.expireTime : now).AddSeconds((double)content.leaseDuration * n);
                users.possession.AddReplace(id, possession);
                given.Add(new L2C.ItemAmount { item = content.item, amount = content.amount * n });
            }
            foreach (var upgrade in Rows(items.bundleUpgrade, u => u.bundle == bundle))
            {
                var id = users.possession.First(p => p.account == user && p.item == upgrade.item);
                if (id != 0)
                    users.possessionUpgrade.AddReplace(id, new PossessionUpgrade { level = upgrade.level });
            }
            var subscription = new BundleSubscriptionStatusContent();
            if (items.bundleSubscriptionStatusContent.TryGetCopy(bundle, ref subscription))
            {
                var current = new CurrentSubscriptionStatus();
                users.currentSubscriptionStatus.TryGetCopy(user, ref current);
                var from = current.status == subscription.status && current.expireTime > now ? current.expireTime : now;
                users.currentSubscriptionStatus.AddReplace(user, new CurrentSubscriptionStatus { status = subscription.status, expireTime = from.AddSeconds((double)subscription.duration * n) });
            }
            var rating = items.bundleRatingContent.First(r => r.bundle == bundle);
            if (rating != 0)
                SetRating(user, Math.Max(0, Rating(user).score + items.bundleRatingContent.GetCopy(rating).rating * n));
            return given.ToArray();
        }

        string Describe(L2C.ItemAmount[] given)
        {
            return given.Length == 0 ? "nothing" : string.Join(", ", given.Select(g => items.item.GetCopy(g.item).name + " " + g.amount));
        }

        static List<C> Rows<C>(Table<C> table, Func<C, bool> belongs) where C : IComponent
        {
            var rows = new List<C>();
            for (int i = 0; i < table.count; i++)
                if (belongs(table.data[i]))
                    rows.Add(table.data[i]);
            return rows;
        }
    }
}
