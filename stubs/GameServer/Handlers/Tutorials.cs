// Stand-in game server, tutorials area: the names the tutorials ask for, the city's tutorial investment, and the
// dev build's cheat console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static GameServer.Events;

namespace GameServer
{
	public partial class Session
	{
		/// <summary>
		/// RenamePlayer {name}: the shopkeeper's name (name_player tutorial), 3 to 20 characters once trimmed,
		/// another player's too (TaggedName). Answer: UpdateUserEvent{playername}; a refused name gets an empty answer (the client doesn't wait).
		/// </summary>
		[Command]
		void RenamePlayer(Command c)
		{
			string name = (c.Str("name") ?? "").Trim();
			if (name.Length < 3 || name.Length > 20)
			{
				Server.Log("RenamePlayer {0} refused: 3 to 20 characters", name);
				return;
			}
			Player.PlayerName = TaggedName(name);
			Emit("UpdateUserEvent", D("playername", Player.PlayerName));
		}

		/// <summary>
		/// A player name as the client reads player names: lower case with a tag after '#' that no other player's
		/// name has (chat and rankings show the part before it, invitations send it whole), e.g. "alice#4821".
		/// </summary>
		static string TaggedName(string name)
		{
			string tagged;
			do tagged = (name + "#" + Server.Random.Next(1000, 10000)).ToLowerInvariant();
			while (Server.Store.Players.Any(x => x.PlayerName == tagged));
			return tagged;
		}

		/// <summary>
		/// RenameCity {cityName}: the name_city tutorial names the player's city, 6 to 20 characters once trimmed
		/// and no other city's (ignoring case); a player in no city founds one of that name with them as its only
		/// member. Answer: NameCityEvent{message:"success", name} and UpdateCityEvent with the whole city, or
		/// NameCityEvent{message: why, name} when refused.
		/// </summary>
		[Command]
		void RenameCity(Command c)
		{
			Player p = Player;
			string name = (c.Str("cityName") ?? "").Trim();
			CityState city = CityState.Of(p);
			string refusal = null;
			if (name.Length < 6 || name.Length > 20) refusal = "length";
			else if (Server.Store.Cities.Any(x => x != city && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) refusal = "taken";
			if (refusal != null)
			{
				Server.Log("RenameCity {0} refused: {1}", name, refusal);
				Emit("NameCityEvent", D("message", refusal, "name", name));
				return;
			}
			if (city == null)
			{
				city = new CityState { Id = "city" + Guid.NewGuid().ToString("N").Substring(0, 12), Members = { p.Id } };
				Server.Store.Cities.Add(city);
				p.CityId = city.Id;
			}
			city.Name = name;
			Emit("NameCityEvent", D("message", "success", "name", name));
			Emit("UpdateCityEvent", CityState.ToClient(p, Clock.Now));
		}

		/// <summary>
		/// TutorialInvest: before the city is unlocked, one step of gold (constants.cityUnlockInvestStep) goes
		/// to the town hall's repair, up to constants.cityUnlockInvestTotal. Answer: TutorialInvestEvent{tutInv}
		/// and GoldChangeEvent; refused (empty answer) without the gold or once the total is reached.
		/// </summary>
		[Command]
		void TutorialInvest(Command c)
		{
			Player p = Player;
			long step = Data.ConstLong("cityUnlockInvestStep"), total = Data.ConstLong("cityUnlockInvestTotal");
			if (p.TutorialInvest >= total || p.Gold < step)
			{
				Server.Log("TutorialInvest refused: invested {0}/{1}, gold {2}", p.TutorialInvest, total, p.Gold);
				return;
			}
			p.Gold -= step;
			p.TutorialInvest = Math.Min(total, p.TutorialInvest + step);
			Emit("TutorialInvestEvent", D("tutInv", p.TutorialInvest));
			Emit(Gold(p));
		}

		static readonly Regex Give = new Regex(@"^\s*give\s*\(\s*(\w+)\s*,\s*(-?\d+)\s*\)\s*$");
		static readonly Regex Naming = new Regex(@"^\s*(name|city)\s*\((.*)\)\s*$");

		/// <summary>
		/// CheatCommand {cheatCommand} (dev builds): give(gold,N) and give(gems,N) add N (not below 0); give(xp,N) N xp (Fame.GainXp);
		/// give(uid,N) gives N of an item (common quality), of a gem package, or of a starter package's gold,
		/// gems, items and blueprints. Answer: the matching change events. Any other text is a command this
		/// server doesn't know: an empty answer. name(TEXT) and city(TEXT) do what the name_player and name_city tutorials
		/// do, which skipping all tutorials passes over: RenamePlayer and RenameCity with that name, and their answers.
		/// </summary>
		[Command]
		void CheatCommand(Command c)
		{
			Player p = Player;
			string text = c.Str("cheatCommand") ?? "";
			Match named = Naming.Match(text);
			if (named.Success && named.Groups[1].Value == "name") { RenamePlayer(new Command { Name = "RenamePlayer", Args = D("name", named.Groups[2].Value) }); return; }
			if (named.Success) { RenameCity(new Command { Name = "RenameCity", Args = D("cityName", named.Groups[2].Value) }); return; }
			Match m = Give.Match(text);
			if (!m.Success || !long.TryParse(m.Groups[2].Value, out long n))
			{
				Server.Log("CheatCommand \"{0}\": unknown cheat, empty reply", text);
				return;
			}
			string what = m.Groups[1].Value;
			if (what == "gold") { p.Gold = Math.Max(0, p.Gold + n); Emit(Gold(p)); }
			else if (what == "gems") { p.Gems = Math.Max(0, p.Gems + n); Emit(Gems(p)); }
			else if (what == "xp" && n > 0) Emit(Fame.GainXp(p, n).ToArray());
			else if (Data.Record("items", what) != null) GiveItems(new Dictionary<string, long> { { what, n } });
			else if (GiveGemPackage(what, n)) { }
			else if (Data.Record("starterPackages", what) is Dictionary<string, object> pack && n > 0)
			{
				p.Gold += pack.L("gold") * n;
				p.Gems += pack.L("gems") * n;
				Emit(Gold(p), Gems(p));
				GiveItems(StaticData.SplitPairs(pack.S("items")).ToDictionary(x => x.Key, x => (long.TryParse(x.Value, out long k) ? k : 1) * n));
				foreach (string uid in StaticData.SplitList(pack.S("blueprints")))
				{
					Item item = p.GetItem(uid);
					item.CanCraft = true;
					Emit("InventoryChangeEvent", item.ToClient());
				}
				Server.Log("CheatCommand {0}: its slots, modules and customizations are not given", what);
			}
			else
			{
				Server.Log("CheatCommand \"{0}\": nothing named {1}, empty reply", text, what);
				return;
			}
			Server.Log("player {0}: cheat {1}", p.Id, text);
		}

		/// <summary>Adds items of common quality (or takes them, not below 0): an InventoryChangeEvent each.</summary>
		void GiveItems(Dictionary<string, long> counts)
		{
			foreach (var pair in counts)
			{
				if (Data.Record("items", pair.Key) == null) continue;
				Item item = Player.GetItem(pair.Key);
				item.Q[0] = Math.Max(0, item.Q[0] + pair.Value);
				Emit("InventoryChangeEvent", item.ToClient());
			}
		}
	}
}
