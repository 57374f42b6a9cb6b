// Stand-in game server: cities (the client's City); a player outside any city gets the empty city object.
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
	/// <summary>
	/// A city: its members (player ids) and what was invested per improvement family (gold). The
	/// improvements built follow from the investments (see Modifier).
	/// </summary>
	public class CityState
	{
		public string Id;
		public string Name;
		public List<string> Members = new List<string>();
		public long MinLevel;
		public Dictionary<string, long> Investments = new Dictionary<string, long>();
		public string MayorPick;
		public List<string> Kick = new List<string>();

		public static CityState Of(Player p)
		{
			return p.CityId == null ? null : Server.Store.Cities.FirstOrDefault(c => c.Id == p.CityId);
		}

		/// <summary>What the player's city invested per family; empty outside a city.</summary>
		public static Dictionary<string, long> InvestmentsOf(Player p)
		{
			CityState city = Of(p);
			return city != null ? city.Investments : new Dictionary<string, long>();
		}

		/// <summary>
		/// The city object of SignInEvent / UpdateCityEvent. It is never null (SignInEvent calls
		/// city.ContainsKey): outside a city it has no uid and no name.
		/// </summary>
		public static Dictionary<string, object> ToClient(Player p, long now)
		{
			CityState city = Of(p);
			var members = new List<object>();
			if (city != null)
			{
				foreach (string id in city.Members)
				{
					Player m = Server.Store.Players.FirstOrDefault(x => x.Id == id);
					if (m != null) members.Add(m.ToCityMember());
				}
			}
			return new Dictionary<string, object>
			{
				{ "uid", city?.Id }, { "name", city?.Name }, { "members", members },
				{ "pop", (long)members.Count }, { "cap", 0L }, { "free", 0L }, { "avg", members.Count == 0 ? 0L : (long)(members.Cast<Dictionary<string, object>>().Sum(m => (long)m["level"]) / members.Count) },
				{ "mLvl", city?.MinLevel ?? 0L }, { "uRes", 0L }, { "uWrk", 0L }, { "uHrs", 0L },
				{ "boost", new List<object>() }, { "mPick", city?.MayorPick }, { "kick", (city?.Kick ?? new List<string>()).Cast<object>().ToList() },
				{ "notifications", new List<object>() },
			};
		}
	}
}
