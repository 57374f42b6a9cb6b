// Stand-in game server: a new player, started from the static data's constants and tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GameServer
{
	public static class NewPlayer
	{
		/// <summary>
		/// Starting gold, gems, modules ("family+level uid:x,y,o;..."), hired workers ("uid,uid"),
		/// inventory ("uid:count;...") come from constants; the recipes of the starting workers are
		/// known; slots, employees, quests and trades up to constants' max*, those whose level table
		/// entry costs nothing unlocked; visitor places up to maxVisitors, those beyond the shop
		/// level's maximumVisitors locked; every customer and worker of the data listed. Resource
		/// stores and bins start full (the modifier's &lt;uid&gt;_storage and the module's capacity).
		/// </summary>
		public static Player Create(long now)
		{
			StaticData d = Server.Data;
			var p = new Player
			{
				Id = NewPlayerId(),
				CreatedAt = now,
				Gold = d.ConstLong("startingGold"),
				Gems = d.ConstLong("startingGems"),
				Level = 1,
			};

			foreach (var kv in StaticData.SplitPairs(d.ConstString("startingModules")))
			{
				var data = d.Record("modules", kv.Key);
				if (data == null) { Server.Log("startingModules: no module {0}", kv.Key); continue; }
				long[] xyo = kv.Value.Split(',').Select(s => long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0).ToArray();
				p.Modules.Add(new Module
				{
					Id = p.NewId("m"), Family = data.S("family"), Level = data.L("level"),
					X = xyo.Length > 0 ? xyo[0] : 0, Y = xyo.Length > 1 ? xyo[1] : 0, O = xyo.Length > 2 ? xyo[2] : 0,
				});
			}

			foreach (var w in d.Records("workers"))
			{
				var worker = new Worker { Uid = w.S("uid") };
				foreach (string disc in StaticData.Disciplines) worker.Disciplines[disc] = w.L(disc);
				p.Workers.Add(worker);
			}
			foreach (var c in d.Records("customers"))
				p.Customers.Add(new Hero { Uid = c.S("uid") });

			p.Slots = Slots<Slot>("craftSlotLevels", d.ConstLong("maxSlots"), (i, locked) => new Slot { Index = i, Locked = locked });
			p.Employees = Slots<Employee>("employeeSlotLevels", d.ConstLong("maxEmployees"), (i, locked) => new Employee { Index = i, Locked = locked });
			p.Quests = Slots<Quest>("questSlotLevels", d.ConstLong("maxQuests"), (i, locked) => new Quest { Index = i, Locked = locked });
			p.Trades = Slots<Trade>("tradeSlotLevels", d.ConstLong("maxTrades"), (i, locked) => new Trade { Index = i, Locked = locked });

			long visitorPlaces = d.At("shopLevels", p.ShopLevel).L("maximumVisitors");
			for (long i = 0; i < d.ConstLong("maxVisitors"); i++)
				p.Visitors.Add(new Visitor { Index = i, Locked = i >= visitorPlaces });

			foreach (string uid in StaticData.SplitList(d.ConstString("startingWorkers")))
			{
				Employee free = p.Employees.FirstOrDefault(e => e.Uid == null && !e.Locked);
				if (p.FindWorker(uid) == null || free == null) { Server.Log("startingWorkers: cannot hire {0}", uid); continue; }
				free.Uid = uid;
				foreach (string recipe in StaticData.SplitList(d.Record("workers", uid).S("startingRecipes")))
				{
					if (d.Record("items", recipe) == null) continue;
					Item item = p.GetItem(recipe);
					item.CanCraft = true;
					item.UnlockDate = now;
				}
			}

			foreach (var kv in StaticData.SplitPairs(d.ConstString("startingInventory")))
			{
				if (d.Record("items", kv.Key) == null) { Server.Log("startingInventory: no item {0}", kv.Key); continue; }
				p.GetItem(kv.Key).Q[0] += long.TryParse(kv.Value, out long n) ? n : 1;
			}

			var modifier = Modifier.Compute(p);
			foreach (string uid in StaticData.Resources)
			{
				var resource = new Resource { Uid = uid, Stored = Json.Long(modifier[uid + "_storage"]) };
				foreach (Module m in p.Modules.Where(m => m.Data.S("resource") == uid))
					resource.Bins.Add(new Bin { ModuleId = m.Id, Quantity = m.Data.L("capacity") });
				p.Resources.Add(resource);
			}
			p.Energy = Json.Long(modifier["energy_capacity"]);

			p.Roulette.Spins = 1;
			p.Roulette.Seed = Server.Random.Next();

			// The shopkeeper wears the first free customization of each part that has one for its gender.
			foreach (var c in d.Records("shopkeeperCustomizationsData").Where(c => c.L("cost") == 0 && (c.S("gender") == "x" || c.S("gender") == p.Shopkeeper.Gender)))
			{
				p.Shopkeeper.Unlocks.Add(c.S("uid"));
				string part = c.S("family");
				if (Shopkeeper.Parts.Contains(part) && !p.Shopkeeper.Worn.ContainsKey(part)) p.Shopkeeper.Worn[part] = c.S("uid");
			}

			foreach (string name in new[] { "city_notifications", "world_notifications", "refill_energy_prompt",
				"craft_push_notifications", "quest_push_notifications", "trade_push_notifications", "module_upgrade_push_notifications" })
				p.Settings[name] = true;
			p.Settings["music_volume"] = 1.0;
			p.Settings["sound_volume"] = 1.0;
			return p;
		}

		/// <summary>count slots; slot i is unlocked when its level table entry costs neither gold nor gems.</summary>
		static List<T> Slots<T>(string table, long count, Func<long, bool, T> make)
		{
			var list = new List<T>();
			for (long i = 0; i < count; i++)
			{
				var level = Server.Data.At(table, i);
				list.Add(make(i, level == null || level.L("gold") > 0 || level.L("gems") > 0));
			}
			return list;
		}

		/// <summary>24 hex digits, the shape of the ids the client shows.</summary>
		static string NewPlayerId()
		{
			var bytes = new byte[12];
			Server.Random.NextBytes(bytes);
			return Convert.ToHexString(bytes).ToLowerInvariant();
		}
	}
}
