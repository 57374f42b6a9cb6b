// Stand-in game server: the user's modifier (capacities, disciplines, unlocks), computed from the player's state and the static data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
	/// <summary>
	/// The "modifier" object of SignInEvent / UpdateFullModifierEvent. Every key the client reads is
	/// there, with the type it casts to (long, double, list of strings):
	///   storage_capacity = defaultStorageCapacity + storage of the placed modules
	///   energy_capacity  = defaultEnergyCapacity + energyCapacity of the placed modules
	///   appeal_score     = appealScore of the placed modules; fusion_max = highest fusionMax
	///   &lt;discipline&gt;     = points of the hired workers; &lt;discipline&gt;_capacity = the placed modules' values
	///   &lt;res&gt;_capacity / _storage = capacity / resStorage of the placed modules producing it;
	///   &lt;res&gt;_rate = resourceRate of the built improvements naming it (per hour)
	///   improvements     = the built improvements: a level is built when its family's investment
	///                      reaches its amount, the level below and its parent are built (so the
	///                      levels costing 0 are built for everyone); investments = {family:{amount}}
	///   workers          = startingWorkers, those named by built improvements and by reached achievements
	///                      ("worker:uid,level"); &lt;worker&gt;_max_level the highest level those give
	///                      (maximumWorkerLevel for starting workers)
	///   heroes           = those named by built improvements or reached achievements, and those named
	///                      by neither whose recruit level the player has; &lt;hero&gt;_max_level likewise
	///                      (maximumHeroLevel when no improvement names it)
	///   adventures       = those named by built improvements or reached achievements
	///   boost.upgrade, boost.&lt;hero&gt; = 0.0
	/// then the collective boosts of the city's buildings boosted now (CityState.ActiveBoosts) change the
	/// keys they name: op "+" adds val, "*" multiplies by 1 + val (whole values stay whole); "xp" is no
	/// key: XpBoost gives it to Fame.GainXp.
	/// </summary>
	public static class Modifier
	{
		public static Dictionary<string, object> Compute(Player p)
		{
			StaticData d = Server.Data;
			var m = new Dictionary<string, object>();
			var placed = p.Modules.Where(x => !x.InLimbo).Select(x => x.Data).Where(x => x != null).ToList();

			m["storage_capacity"] = d.ConstLong("defaultStorageCapacity") + placed.Sum(x => x.L("storage"));
			m["energy_capacity"] = d.ConstLong("defaultEnergyCapacity") + placed.Sum(x => x.L("energyCapacity"));
			m["appeal_score"] = placed.Sum(x => x.L("appealScore"));
			m["fusion_max"] = placed.Count == 0 ? 0L : placed.Max(x => x.L("fusionMax"));

			var hired = p.Employees.Where(e => e.Uid != null).Select(e => p.FindWorker(e.Uid)).Where(w => w != null).ToList();
			foreach (string disc in StaticData.Disciplines)
			{
				m[disc] = hired.Sum(w => w.Disciplines.GetValueOrDefault(disc));
				m[disc + "_capacity"] = placed.Sum(x => x.L(disc));
			}

			var investments = CityState.InvestmentsOf(p);
			var built = BuiltImprovements(investments);
			foreach (string res in StaticData.Resources)
			{
				var producers = placed.Where(x => x.S("resource") == res).ToList();
				m[res + "_capacity"] = producers.Sum(x => x.L("capacity"));
				m[res + "_storage"] = producers.Sum(x => x.L("resStorage"));
				m[res + "_rate"] = built.Where(x => x.S("resource") == res).Sum(x => x.L("resourceRate"));
			}

			// Unlocks: kind -> uid -> max level (or max boss for adventures).
			var unlocks = new Dictionary<string, Dictionary<string, long>> { { "worker", new() }, { "hero", new() }, { "adventure", new() } };
			void Unlock(string kind, string uid, long max)
			{
				var dict = unlocks[kind];
				dict[uid] = Math.Max(dict.GetValueOrDefault(uid), max);
			}
			foreach (var imp in built)
			{
				foreach (string w in StaticData.SplitList(imp.S("worker"))) Unlock("worker", w, imp.L("workerMaxLevel"));
				foreach (string h in StaticData.SplitList(imp.S("hero"))) Unlock("hero", h, imp.L("heroMaxLevel"));
				foreach (string a in StaticData.SplitList(imp.S("adventure"))) Unlock("adventure", a, imp.L("adventureMaxBoss"));
			}
			foreach (var a in p.Achievements)
			{
				var data = d.Record("achievements", a.Uid);
				string unlock = data.S("unlock") ?? "";
				int colon = unlock.IndexOf(':');
				if (colon < 0 || !unlocks.ContainsKey(unlock.Substring(0, colon))) continue;
				string[] parts = unlock.Substring(colon + 1).Split(',');
				Unlock(unlock.Substring(0, colon), parts[0], parts.Length > 1 && long.TryParse(parts[1], out long lvl) ? lvl : 0);
			}
			foreach (string w in StaticData.SplitList(d.ConstString("startingWorkers"))) Unlock("worker", w, d.ConstLong("maximumWorkerLevel"));

			var namedHeroes = new HashSet<string>(d.Records("improvements").SelectMany(x => StaticData.SplitList(x.S("hero"))));
			foreach (var a in d.Records("achievements"))
				if ((a.S("unlock") ?? "").StartsWith("hero:")) namedHeroes.Add(a.S("unlock").Substring(5).Split(',')[0]);
			foreach (var c in d.Records("customers"))
				if (!namedHeroes.Contains(c.S("uid")) && c.L("recruit") <= p.Level) Unlock("hero", c.S("uid"), d.ConstLong("maximumHeroLevel"));

			m["workers"] = unlocks["worker"].Keys.Cast<object>().ToList();
			m["heroes"] = unlocks["hero"].Keys.Cast<object>().ToList();
			m["adventures"] = unlocks["adventure"].Keys.Cast<object>().ToList();
			foreach (var kv in unlocks["worker"]) m[kv.Key + "_max_level"] = kv.Value;
			foreach (var kv in unlocks["hero"]) m[kv.Key + "_max_level"] = kv.Value;

			m["boost.upgrade"] = 0.0;
			foreach (var c in d.Records("customers")) m["boost." + c.S("uid")] = 0.0;

			CityState city = CityState.Of(p);
			foreach (var imp in city?.ActiveBoosts(Clock.Now) ?? new List<Dictionary<string, object>>())
				foreach (Dictionary<string, object> boost in (imp.GetValueOrDefault("collectives") as List<object> ?? new List<object>()).Cast<Dictionary<string, object>>())
				{
					string key = boost.S("modifies");
					if (key == null || !m.TryGetValue(key, out object value)) continue;
					double x = boost.S("op") == "*" ? Json.Double(value) * (1 + boost.D("val")) : Json.Double(value) + boost.D("val");
					m[key] = value is long ? (object)(long)Math.Round(x, MidpointRounding.AwayFromZero) : x;
				}

			m["investments"] = investments.ToDictionary(kv => kv.Key, kv => (object)new Dictionary<string, object> { { "amount", kv.Value } });
			m["improvements"] = built.Select(x => (object)x.S("uid")).ToList();
			return m;
		}

		/// <summary>The share of xp the city's boosted buildings add (their collectives "xp" "*"), for Fame.GainXp.</summary>
		public static double XpBoost(Player p)
		{
			return (CityState.Of(p)?.ActiveBoosts(Clock.Now) ?? new List<Dictionary<string, object>>())
				.SelectMany(x => (x.GetValueOrDefault("collectives") as List<object> ?? new List<object>()).Cast<Dictionary<string, object>>())
				.Where(b => b.S("modifies") == "xp" && b.S("op") == "*").Sum(b => b.D("val"));
		}

		/// <summary>The improvement records built with these investments (family -> amount).</summary>
		public static List<Dictionary<string, object>> BuiltImprovements(Dictionary<string, long> investments)
		{
			var all = Server.Data.Records("improvements").ToList();
			var built = new HashSet<string>();
			bool changed = true;
			while (changed)
			{
				changed = false;
				foreach (var imp in all)
				{
					string uid = imp.S("uid");
					if (built.Contains(uid) || investments.GetValueOrDefault(imp.S("family")) < imp.L("amount")) continue;
					string parent = imp.S("parent");
					if (!string.IsNullOrEmpty(parent) && !built.Contains(parent)) continue;
					long level = imp.L("level");
					if (level > 1 && !all.Any(x => x.S("family") == imp.S("family") && x.L("level") == level - 1 && built.Contains(x.S("uid")))) continue;
					built.Add(uid);
					changed = true;
				}
			}
			return all.Where(x => built.Contains(x.S("uid"))).ToList();
		}
	}
}
