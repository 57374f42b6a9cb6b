// Stand-in game server, neighbours area: visiting another player's shop, a player's profile, the rankings,
// achievements (their totals, unlocks and rewards) and the shopkeeper's customisation.
using System;
using System.Collections.Generic;
using System.Linq;
using static GameServer.Events;

namespace GameServer
{
	public partial class Session
	{
		/// <summary>
		/// The name a player is known by to others: the player name (the name_player tutorial's, or the dev
		/// login's user name, tagged); null (unlisted, not to be visited) without one.
		/// </summary>
		static string ListedName(Player p)
		{
			return string.IsNullOrEmpty(p.PlayerName) ? null : p.PlayerName;
		}

		/// <summary>The player listed under that name, ignoring case (the client sends names lower case), or null.</summary>
		static Player ByListedName(string name)
		{
			return string.IsNullOrEmpty(name) ? null : Server.Store.Players.FirstOrDefault(p => string.Equals(ListedName(p), name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// VisitUser {playername}: UpdateVisitingUser holding that player's whole user, as its own sign-in
		/// gets it but without its sign-in ids. Refused (empty answer) for an unknown name or oneself.
		/// </summary>
		[Command]
		void VisitUser(Command c)
		{
			Player other = ByListedName(c.Str("playername"));
			if (other == null || other == Player)
			{
				Server.Log("VisitUser {0}: {1}", c.Str("playername"), other == null ? "no such player" : "oneself");
				return;
			}
			var user = other.ToClient(Clock.Now);
			foreach (string id in new[] { "deviceId", "facebookId", "gamecenterId", "googleplayId" }) user[id] = null;
			Emit("UpdateVisitingUser", user);
		}

		/// <summary>
		/// GetUserInfo {playername}: GetUserInfoEvent with the player as a city member (name, playername, level, xp, sign-in and sign-out times, shopkeeper, achStats) and its id as "_id"; an unknown
		/// name gets the event without an id (the client then shows nothing).
		/// </summary>
		[Command]
		void GetUserInfo(Command c)
		{
			Player other = ByListedName(c.Str("playername"));
			if (other == null)
			{
				Server.Log("GetUserInfo {0}: no such player", c.Str("playername"));
				Emit("GetUserInfoEvent");
				return;
			}
			var info = other.ToCityMember();
			info["_id"] = other.Id;
			Emit("GetUserInfoEvent", info);
		}

		/// <summary>The rows of a rankings page (the client's RankingsControl shows ten).</summary>
		const int RankingsPage = 10;

		/// <summary>Each player ranking's score: gold held, trader total, shop appeal, recipe levels reached.</summary>
		static readonly Dictionary<string, Func<Player, long>> PlayerRankings = new Dictionary<string, Func<Player, long>>
		{
			{ "Rankings:Users:Richest", p => p.Gold },
			{ "Rankings:Users:Trader", p => AchievementTotal(p, "trader") },
			{ "Rankings:Users:Designer", p => AchievementTotal(p, "appealScore") },
			{ "Rankings:Users:Master", p => p.Inventory.Sum(i => i.Level) },
		};

		/// <summary>
		/// GetRankings {ranking, rank, nearby}: GetRankingsEvent{ranks: [{rank, name, score}]}, ranked by
		/// score, then name. Players are ranked under their listed name; "Rankings:Cities:Networth" ranks
		/// named cities by the gold invested in them. rank 0 with nearby gives the page around the player
		/// (or its city), from the top when it isn't ranked; another rank the page from it, empty past the
		/// end. An unknown ranking gets no ranks (the client keeps its page).
		/// </summary>
		[Command]
		void GetRankings(Command c)
		{
			string ranking = c.Str("ranking");
			List<(string name, long score)> rows;
			string mine;
			if (ranking == "Rankings:Cities:Networth")
			{
				rows = Server.Store.Cities.Where(x => !string.IsNullOrEmpty(x.Name)).Select(x => (x.Name, x.Investments.Values.Sum())).ToList();
				mine = CityState.Of(Player)?.Name;
			}
			else if (PlayerRankings.TryGetValue(ranking ?? "", out var score))
			{
				rows = Server.Store.Players.Where(p => ListedName(p) != null).Select(p => (ListedName(p), score(p))).ToList();
				mine = ListedName(Player);
			}
			else
			{
				Server.Log("GetRankings {0}: no such ranking", ranking);
				Emit("GetRankingsEvent");
				return;
			}
			rows = rows.OrderByDescending(r => r.score).ThenBy(r => r.name, StringComparer.OrdinalIgnoreCase).ToList();

			long first = c.Long("rank");
			if (first <= 0)
			{
				int at = mine == null || !c.Bool("nearby") ? -1 : rows.FindIndex(r => r.name == mine);
				first = at < 0 ? 1 : Math.Max(1, at + 1 - RankingsPage / 2);
			}
			var ranks = new List<object>();
			for (long i = first; i < first + RankingsPage && i <= rows.Count; i++)
				ranks.Add(D("rank", i, "name", rows[(int)i - 1].name, "score", rows[(int)i - 1].score));
			Emit("GetRankingsEvent", D("ranks", ranks));
		}

		// ----------------------------------------------------------------------------------------
		// Achievements

		/// <summary>The item types whose sales count for each "sell" family (en.json's descriptions; the types' names there).</summary>
		static readonly Dictionary<string, string[]> SoldTypes = new Dictionary<string, string[]>
		{
			{ "blades", new[] { "ws", "wa", "wp", "wm" } },   // swords, axes, spears, maces
			{ "sticks", new[] { "wt", "uw" } },               // staves, wands
			{ "range", new[] { "wb", "wg" } },                // bows, guns
			{ "tank", new[] { "ah", "am", "al", "hh", "hl", "gh", "gl", "bh", "bl", "s" } },
			{ "spell", new[] { "us", "up", "uh" } },          // scrolls, potions, remedies
			{ "rogue", new[] { "wd" } },                      // daggers
		};

		/// <summary>
		/// An achievement family's total. Those that follow from the state are counted from it: items
		/// crafted (factory), traded (trader), sold by type, gold invested in cities (investor), the shop's
		/// appeal; the others are kept in AchStats by whatever earns them: "gold" (gold earned, by the
		/// handlers that pay it), "timePlayed" (ms, by the tick below), "royals" (no royal buyer exists).
		/// </summary>
		static long AchievementTotal(Player p, string family)
		{
			StaticData d = Server.Data;
			if (family == "factory") return p.Inventory.Sum(i => i.Crafted);
			if (family == "trader") return p.Inventory.Sum(i => i.Traded);
			if (family == "investor") return p.CityInvestments.Values.Sum();
			if (family == "appealScore") return Json.Long(Modifier.Compute(p)["appeal_score"]);
			if (SoldTypes.TryGetValue(family, out string[] types))
				return p.Inventory.Where(i => types.Contains(d.Record("items", i.Uid).S("type"))).Sum(i => i.Sold);
			return p.AchStats.GetValueOrDefault(family);
		}

		/// <summary>
		/// Brings the player's achievements up to date (run after every command, and by the play time
		/// tick): each family's total goes to AchStats; the totals changed since last sent go in one
		/// AchievementUpdateEvent (play time only along with an unlock: it changes every second), and each
		/// achievement whose threshold is now reached is added, unclaimed, with an AchievementUnlockedEvent
		/// (and the recomputed modifier when it unlocks a worker or hero).
		/// </summary>
		List<Dictionary<string, object>> AchievementEvents()
		{
			Player p = Player;
			var families = Data.Records("achievements").Select(a => a.S("family")).Where(f => !string.IsNullOrEmpty(f)).Distinct().ToList();
			foreach (string family in families) p.AchStats[family] = AchievementTotal(p, family);

			var unlocked = Data.Records("achievements")
				.Where(a => p.Achievements.All(x => x.Uid != a.S("uid")) && p.AchStats.GetValueOrDefault(a.S("family")) >= a.L("threshold") && a.L("threshold") > 0)
				.OrderBy(a => a.S("family")).ThenBy(a => a.L("level")).ToList();
			var changed = new Dictionary<string, object>();
			foreach (var kv in p.AchStats)
				if ((kv.Key != "timePlayed" || unlocked.Count > 0) && p.AchStatsSent.GetValueOrDefault(kv.Key) != kv.Value) changed[kv.Key] = kv.Value;
			foreach (var kv in changed) p.AchStatsSent[kv.Key] = (long)kv.Value;

			var events = new List<Dictionary<string, object>>();
			if (changed.Count > 0) events.Add(Ev("AchievementUpdateEvent", changed));
			foreach (var a in unlocked)
			{
				var achievement = new Achievement { Uid = a.S("uid") };
				p.Achievements.Add(achievement);
				events.Add(Ev("AchievementUnlockedEvent", achievement.ToClient()));
				Server.Log("player {0}: achievement {1} reached", p.Id, achievement.Uid);
			}
			if (unlocked.Any(a => !string.IsNullOrEmpty(a.S("unlock")))) events.Add(FullModifier(p));
			return events;
		}

		/// <summary>Once a second: the time since the last tick counts as played (a gap over 5 s is a new session).</summary>
		[Tick]
		void PlayTime(long now)
		{
			Player p = Player;
			long last = p.PlayedAt;
			p.PlayedAt = now;
			if (last == 0 || now - last > 5000 || now <= last) return;
			p.AchStats["timePlayed"] = p.AchStats.GetValueOrDefault("timePlayed") + now - last;
			Push(AchievementEvents().ToArray());
		}

		/// <summary>
		/// ClaimReward {uid}: takes the reward of an achievement reached and not yet claimed ("gems:gem,N" or
		/// "gold:coin,N", as the adventures' rewards). Answer: AchievementClaimRewardEvent{uid, claimed} and the gems or gold change;
		/// refused (empty answer) for an achievement not reached or already claimed.
		/// </summary>
		[Command]
		void ClaimReward(Command c)
		{
			Player p = Player;
			Achievement a = p.Achievements.FirstOrDefault(x => x.Uid == c.Str("uid"));
			string[] reward = (Data.Record("achievements", a?.Uid).S("reward") ?? "").Split(',', ':');   // type:uid,amount
			long amount = reward.Length > 2 && long.TryParse(reward[2], out long n) ? n : 0;
			string refusal = a == null ? "not reached" : a.Claimed ? "already claimed" : reward[0] != "gems" && reward[0] != "gold" ? "no reward" : null;
			if (refusal != null) { Server.Log("ClaimReward {0}: {1}", c.Str("uid"), refusal); return; }

			a.Claimed = true;
			if (reward[0] == "gems") p.Gems += amount; else p.Gold += amount;
			Emit("AchievementClaimRewardEvent", a.ToClient());
			Emit(reward[0] == "gems" ? Gems(p) : Gold(p));
		}

		// ----------------------------------------------------------------------------------------
		// Shopkeeper customisation

		/// <summary>Whether a customization fits the shopkeeper's gender ("x": both).</summary>
		static bool FitsGender(Dictionary<string, object> data, Shopkeeper sk)
		{
			return data.S("gender") == "x" || data.S("gender") == sk.Gender;
		}

		/// <summary>
		/// EquipShopkeeperCustomization {uid, useGems, gemsPrediction}: wears a customization of the
		/// shopkeeper's gender; one not yet unlocked (and not free) is bought with gems, at its cost,
		/// doubled below its level (as the client prices it), which must be the gemsPrediction.
		/// Answer: ShopkeeperUpdateEvent (the whole shopkeeper), and GemsChangeEvent when bought.
		/// Refused (empty answer): unknown, of the other gender, locked without useGems, or the price
		/// not matched or not held.
		/// </summary>
		[Command]
		void EquipShopkeeperCustomization(Command c)
		{
			Player p = Player;
			Shopkeeper sk = p.Shopkeeper;
			var data = Data.Record("shopkeeperCustomizationsData", c.Str("uid"));
			bool owned = data != null && (data.L("cost") == 0 || sk.Unlocks.Contains(data.S("uid")));
			long price = data == null ? 0 : data.L("cost") * (p.Level < data.L("level") ? 2 : 1);
			string refusal = data == null || !Shopkeeper.Parts.Contains(data.S("family")) ? "unknown customization"
				: !FitsGender(data, sk) ? "for the other gender"
				: owned ? null
				: !c.Bool("useGems") ? "locked"
				: c.Long("gemsPrediction") != price ? "price " + price + ", client's " + c.Long("gemsPrediction")
				: p.Gems < price ? "not enough gems" : null;
			if (refusal != null) { Server.Log("EquipShopkeeperCustomization {0}: {1}", c.Str("uid"), refusal); return; }

			if (!owned)
			{
				p.Gems -= price;
				sk.Unlocks.Add(data.S("uid"));
			}
			sk.Worn[data.S("family")] = data.S("uid");
			Emit("ShopkeeperUpdateEvent", sk.ToClient());
			if (!owned) Emit(Gems(p));
		}

		/// <summary>UnequipShopkeeperCustomization {family}: the shopkeeper wears nothing of that part. Answer: ShopkeeperUpdateEvent.</summary>
		[Command]
		void UnequipShopkeeperCustomization(Command c)
		{
			Shopkeeper sk = Player.Shopkeeper;
			string family = c.Str("family");
			if (!Shopkeeper.Parts.Contains(family ?? "")) { Server.Log("UnequipShopkeeperCustomization {0}: no such part", family); return; }
			sk.Worn.Remove(family);
			Emit("ShopkeeperUpdateEvent", sk.ToClient());
		}

		/// <summary>
		/// ChangeShopkeeperGender: the shopkeeper turns to the other gender; what it wore of the former
		/// gender only gives way to the first free customization of that part for the new one (as a new
		/// player starts), whose free customizations are unlocked. Answer: ShopkeeperUpdateEvent.
		/// </summary>
		[Command]
		void ChangeShopkeeperGender(Command c)
		{
			Shopkeeper sk = Player.Shopkeeper;
			sk.Gender = sk.Gender == "m" ? "f" : "m";
			var given = sk.Worn.Where(kv => !FitsGender(Data.Record("shopkeeperCustomizationsData", kv.Value), sk)).Select(kv => kv.Key).ToList();
			foreach (string part in given) sk.Worn.Remove(part);
			foreach (var free in Data.Records("shopkeeperCustomizationsData").Where(x => x.L("cost") == 0 && FitsGender(x, sk)))
			{
				if (!sk.Unlocks.Contains(free.S("uid"))) sk.Unlocks.Add(free.S("uid"));
				if (given.Contains(free.S("family")) && !sk.Worn.ContainsKey(free.S("family"))) sk.Worn[free.S("family")] = free.S("uid");
			}
			Emit("ShopkeeperUpdateEvent", sk.ToClient());
		}
	}
}
