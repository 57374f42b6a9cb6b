// Stand-in game server: cities (the client's City); a player outside any city gets their own city, unnamed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace GameServer
{
	/// <summary>
	/// A city: its members (player ids), its minimum level (0: private, joined by invitation only), the
	/// mayor's pick and its buildings' boosts (family -> end, ms). What it has invested per improvement
	/// family is the sum of what its members invested (each player's CityInvestments go with them from
	/// city to city); the improvements built follow from that (Modifier.BuiltImprovements). A player with
	/// no CityId is alone in a city of their own, unnamed, not stored until it needs to be (Ensure).
	/// </summary>
	public class CityState
	{
		public string Id;
		public string Name;
		public List<string> Members = new List<string>();
		public long MinLevel;
		public string MayorPick;
		public Dictionary<string, long> Boosts = new Dictionary<string, long>();

		// The client's lists the finder's unlock bits index (StaticData.WORKERS, CUSTOMERS): entry i is bit i + 1.
		static readonly string[] Workers = { "blacksmith", "leatherworker", "carpenter", "druid", "tailor", "armorer", "sorceress", "jeweler", "bowyer", "tinker",
			"luthier", "enchanter", "master", "wizard", "sculptor", "seamstress", "alchemist", "artisan", "giant", "jack" };
		static readonly string[] Heroes = { "theor", "garreth", "minh", "melina", "karal", "clovis", "palash", "albert", "gauvin", "irena", "mila", "nya", "darthos",
			"oneira", "lancaster", "reina", "kurul", "fiora", "azula", "francesca", "louca", "kuroshobi", "alicia", "mojian", "edward" };

		[JsonIgnore]
		public List<Player> Players { get { return Members.Select(Server.Store.ById).Where(x => x != null).ToList(); } }

		/// <summary>What the members invested, per family.</summary>
		[JsonIgnore]
		public Dictionary<string, long> Investments { get { return Sum(Players); } }

		static Dictionary<string, long> Sum(IEnumerable<Player> players)
		{
			var sum = new Dictionary<string, long>();
			foreach (var kv in players.SelectMany(x => x.CityInvestments)) sum[kv.Key] = sum.GetValueOrDefault(kv.Key) + kv.Value;
			return sum;
		}

		public static CityState Of(Player p)
		{
			return p.CityId == null ? null : Server.Store.Cities.FirstOrDefault(c => c.Id == p.CityId);
		}

		public static CityState ById(string id)
		{
			return id == null ? null : Server.Store.Cities.FirstOrDefault(c => c.Id == id);
		}

		/// <summary>What the player's city invested per family (their own investments when alone).</summary>
		public static Dictionary<string, long> InvestmentsOf(Player p)
		{
			CityState city = Of(p);
			return city != null ? city.Investments : Sum(new[] { p });
		}

		/// <summary>The player's city; their own unnamed one is stored now if it wasn't.</summary>
		public static CityState Ensure(Player p)
		{
			CityState city = Of(p);
			if (city != null) return city;
			city = new CityState { Id = NewId(), Members = { p.Id } };
			Server.Store.Cities.Add(city);
			p.CityId = city.Id;
			return city;
		}

		public static string NewId() { return "city" + Guid.NewGuid().ToString("N").Substring(0, 12); }

		/// <summary>
		/// The mayor as the client elects one (City.mayorId): the member most voted for, ahead of the
		/// next; "" on a tie or without votes.
		/// </summary>
		public string MayorId()
		{
			var votes = Players.Where(x => !string.IsNullOrEmpty(x.Vote)).GroupBy(x => x.Vote).Select(g => (id: g.Key, count: g.Count())).OrderByDescending(x => x.count).ToList();
			if (votes.Count == 0) return "";
			return votes.Count == 1 || votes[0].count > votes[1].count ? votes[0].id : "";
		}

		/// <summary>The population the built improvements allow (their population summed).</summary>
		public long Capacity() { return Modifier.BuiltImprovements(Investments).Sum(x => x.L("population")); }

		/// <summary>The improvement records of the families boosted at that time: each family's highest level built.</summary>
		public List<Dictionary<string, object>> ActiveBoosts(long now)
		{
			var built = Modifier.BuiltImprovements(Investments);
			return Boosts.Where(b => b.Value > now)
				.Select(b => built.Where(x => x.S("family") == b.Key).OrderByDescending(x => x.L("level")).FirstOrDefault())
				.Where(x => x != null).ToList();
		}

		/// <summary>The city's members as the client's CityMember objects.</summary>
		public List<object> MembersToClient() { return Players.Select(x => (object)x.ToCityMember()).ToList(); }

		/// <summary>
		/// The city object of SignInEvent / UpdateCityEvent / the finder's candidates (then with its id as
		/// "_id"). pop the members, cap the population of its built improvements, free the places left,
		/// avg the members' mean level; uRes, uWrk, uHrs bits of the resources produced and the workers and
		/// heroes its improvements unlock; boost the families boosted with the seconds left.
		/// </summary>
		public Dictionary<string, object> ToClient(long now)
		{
			return ToClient(this, Players, now);
		}

		/// <summary>The player's city object; it is never null (SignInEvent calls city.ContainsKey): alone, without a uid or name.</summary>
		public static Dictionary<string, object> ToClient(Player p, long now)
		{
			CityState city = Of(p);
			return city != null ? city.ToClient(now) : ToClient(null, new List<Player> { p }, now);
		}

		static Dictionary<string, object> ToClient(CityState city, List<Player> players, long now)
		{
			var built = Modifier.BuiltImprovements(Sum(players));
			long cap = built.Sum(x => x.L("population"));
			long Bits(IList<string> list, IEnumerable<string> named) { return named.Where(list.Contains).Aggregate(0L, (bits, x) => bits | 1L << (list.IndexOf(x) + 1) % 32); }
			return new Dictionary<string, object>
			{
				{ "uid", city?.Id }, { "name", city?.Name }, { "members", players.Select(x => (object)x.ToCityMember()).ToList() },
				{ "pop", (long)players.Count }, { "cap", cap }, { "free", Math.Max(0, cap - players.Count) },
				{ "avg", players.Count == 0 ? 0L : players.Sum(x => x.Level) / players.Count },
				{ "mLvl", city?.MinLevel ?? 0L },
				{ "uRes", Bits(StaticData.Resources, built.Where(x => x.L("resourceRate") > 0).Select(x => x.S("resource"))) },
				{ "uWrk", Bits(Workers, built.SelectMany(x => StaticData.SplitList(x.S("worker")))) },
				{ "uHrs", Bits(Heroes, built.SelectMany(x => StaticData.SplitList(x.S("hero")))) },
				{ "boost", (city?.Boosts ?? new Dictionary<string, long>()).Select(b => (object)new Dictionary<string, object> { { "uid", b.Key }, { "secondsCompletedIn", Clock.SecondsIn(b.Value, now) } }).ToList() },
				{ "mPick", city?.MayorPick }, { "kick", new List<object>() }, { "notifications", new List<object>() },
			};
		}

		/// <summary>The player joins: they leave their city first (Leave).</summary>
		public void Add(Player p, long now)
		{
			Leave(p, now);
			Members.Add(p.Id);
			p.CityId = Id;
			p.Vote = null;
		}

		/// <summary>
		/// The player leaves their city (if stored): votes for them are dropped; a city left empty is
		/// removed; leaving a named city starts the cooldown (constants.cityJoinCooldown) before the
		/// player may join another. Gives the city left (null if none).
		/// </summary>
		public static CityState Leave(Player p, long now)
		{
			CityState city = Of(p);
			p.CityId = null;
			p.Vote = null;
			if (city == null) return null;
			city.Members.Remove(p.Id);
			foreach (Player m in city.Players.Where(x => x.Vote == p.Id)) m.Vote = null;
			if (city.Members.Count == 0) Server.Store.Cities.Remove(city);
			if (!string.IsNullOrEmpty(city.Name)) p.CanJoinCityAt = now + Server.Data.ConstLong("cityJoinCooldown") * 1000;
			return city;
		}
	}
}
