// Stand-in game server, chests and roulette area: opening a chest, spinning the wheel, the daily free spin.
using System;
using System.Collections.Generic;
using System.Linq;
using static GameServer.Events;

namespace GameServer
{
	public partial class Session
	{
		static readonly string[] ChestTiers = { "wood", "leather", "iron", "gold", "magic" };

		/// <summary>
		/// OpenChest {itemUid}: opens one chest of the player's with its key ("key_" + the chest's uid)
		/// when the player holds one, else for the chest's price in gems; free while the open_chest
		/// tutorial runs (finish_quest done, open_chest not: the client shows borrowed gems then).
		/// Refused (nothing changes, no event) for an unknown chest, one not held, or too few gems.
		/// The loot is drawn by Loot. Answer: the chest (and key) InventoryChangeEvent, GemsChangeEvent
		/// when paid, and OpenChestEvent{content:{u,c,q,r}}, from which the client adds the loot itself.
		/// </summary>
		[Command]
		void OpenChest(Command c)
		{
			Player p = Player;
			string uid = c.Str("itemUid");
			var data = Data.Record("items", uid);
			Item chest = p.FindItem(uid);
			if (data == null || data.S("type") != "ch" || uid.StartsWith("key") || chest == null || chest.Total() <= 0)
			{
				Server.Log("player {0}: OpenChest {1}: no such chest held", p.Id, uid);
				return;
			}

			Item key = p.FindItem("key_" + uid);
			bool useKey = key != null && key.Total() > 0;
			long cost = useKey || TutorialChest(p) ? 0 : chest.Price;
			if (p.Gems < cost)
			{
				Server.Log("player {0}: OpenChest {1}: {2} gems, {3} needed", p.Id, uid, p.Gems, cost);
				return;
			}

			TakeOne(chest);
			Emit("InventoryChangeEvent", chest.ToClient());
			if (useKey)
			{
				TakeOne(key);
				Emit("InventoryChangeEvent", key.ToClient());
			}
			if (cost > 0)
			{
				p.Gems -= cost;
				Emit(Gems(p));
			}

			var content = Loot(p, uid);
			Item loot = p.GetItem(content.S("u"));
			if (content.B("r"))
			{
				loot.CanCraft = true;
				loot.UnlockDate = Clock.Now;
			}
			else loot.Q[content.L("q")] += content.L("c");
			Server.Log("player {0}: opened {1} ({2}): {3}", p.Id, uid, useKey ? "key" : cost + " gems", Json.Write(content));
			Emit("OpenChestEvent", D("content", content));
		}

		/// <summary>The open_chest tutorial runs: the quest tutorial that hands out the chest is done, the chest's isn't.</summary>
		bool TutorialChest(Player p)
		{
			var quest = Data.Record("tutorials", "finish_quest");
			var open = Data.Record("tutorials", "open_chest");
			return quest != null && open != null && p.Tutorials.Has(quest.L("index")) && !p.Tutorials.Has(open.L("index"));
		}

		/// <summary>Takes one of the lowest quality held.</summary>
		static void TakeOne(Item item)
		{
			int q = Array.FindIndex(item.Q, n => n > 0);
			if (q >= 0) item.Q[q]--;
		}

		/// <summary>
		/// A chest's content: one item (not a chest nor a special item) drawn among those from the
		/// chest's level floor (constants chest&lt;Tier&gt;ContentLevelFloor) up to the player's level
		/// (the lowest level above the floor when none is that low, the highest when none reaches it).
		/// A rare item (rare 1-2) whose recipe the player lacks gives its recipe (r); any other gives
		/// 1 to tier+1 copies (tier: wood 0 .. magic 4) at a quality drawn with the constants'
		/// quality&lt;n&gt;pBase + tier * quality&lt;n&gt;pInc.
		/// </summary>
		Dictionary<string, object> Loot(Player p, string chestUid)
		{
			int tier = Math.Max(0, Array.IndexOf(ChestTiers, chestUid.Substring(chestUid.IndexOf('_') + 1)));
			string name = ChestTiers[tier];
			long floor = Math.Max(1, Data.ConstLong("chest" + char.ToUpperInvariant(name[0]) + name.Substring(1) + "ContentLevelFloor"));
			var items = Data.Records("items").Where(i => i.S("type") != "ch" && i.S("type") != "si").ToList();
			var fit = items.Where(i => i.L("level") >= floor && i.L("level") <= Math.Max(floor, p.Level)).ToList();
			if (fit.Count == 0 && items.Any(i => i.L("level") >= floor))
			{
				long lowest = items.Where(i => i.L("level") >= floor).Min(i => i.L("level"));
				fit = items.Where(i => i.L("level") == lowest).ToList();
			}
			if (fit.Count == 0)
			{
				long highest = items.Max(i => i.L("level"));
				fit = items.Where(i => i.L("level") == highest).ToList();
			}

			var item = fit[Server.Random.Next(fit.Count)];
			string uid = item.S("uid");
			long rare = item.L("rare");
			if (rare > 0 && rare < 3 && p.FindItem(uid)?.CanCraft != true)
				return D("u", uid, "c", 1L, "q", 0L, "r", true);

			long quality = 0;
			for (int n = 5; n >= 1 && quality == 0; n--)
			{
				double chance = Data.ConstDouble("quality" + n + "pBase") + tier * Data.ConstDouble("quality" + n + "pInc");
				if (Server.Random.NextDouble() < chance) quality = n;
			}
			return D("u", uid, "c", (long)Server.Random.Next(1, tier + 2), "q", quality, "r", false);
		}

		/// <summary>
		/// SpinRoulette {useGems}: from level 5 (the client's CanRoulette), a spin costs a free spin
		/// (the daily one first, then those won) or, with useGems, the level's priceSpin in gems;
		/// refused (no event) otherwise. The wheel is the client's: the twelve slots of the player's
		/// level (rouletteLevels[level - 1]) made from the seed and the streak (RouletteWheel); a slot
		/// is drawn by its weight w1..w12 and its prize given. Then the streak grows by one (it starts
		/// again when a whole day passed after the next free spin without a spin), and the wheel gets
		/// a new seed; the daily spin comes back rouletteDailyReset days after it was used.
		/// Answer: SpinRouletteEvent{type, uid, qty, qual}, the prize's change events, UpdateRouletteEvent.
		/// </summary>
		[Command]
		void SpinRoulette(Command c)
		{
			Player p = Player;
			Roulette r = p.Roulette;
			long now = Clock.Now;
			var level = Data.At("rouletteLevels", p.Level - 1);
			bool useGems = c.Bool("useGems");
			if (p.Level < 5 || level == null || (useGems ? p.Gems < level.L("priceSpin") : r.Spins + r.RewardedSpins <= 0))
			{
				Server.Log("player {0}: SpinRoulette refused (level {1}, gems {2}, spins {3}+{4}, useGems {5})", p.Id, p.Level, p.Gems, r.Spins, r.RewardedSpins, useGems);
				return;
			}

			long period = Math.Max(1, Data.ConstLong("rouletteDailyReset")) * DayMs;
			if (useGems) p.Gems -= level.L("priceSpin");
			else if (r.Spins > 0)
			{
				r.Spins--;
				if (r.Spins == 0 && r.NextAt <= now) r.NextAt = now + period;
			}
			else r.RewardedSpins--;

			var wheel = RouletteWheel.Slots(Data, level, r.Seed, r.Streak);
			long total = Enumerable.Range(1, 12).Sum(i => Math.Max(0, level.L("w" + i)));
			long roll = (long)(Server.Random.NextDouble() * total);
			int slot = 0;
			for (long sum = 0; slot < 11; slot++)
			{
				sum += Math.Max(0, level.L("w" + (slot + 1)));
				if (roll < sum) break;
			}
			var prize = wheel[slot];

			Emit("SpinRouletteEvent", D("type", prize.Type, "uid", prize.Uid, "qty", prize.Quantity, "qual", prize.Quality));
			switch (prize.Type)
			{
				case "gold": p.EarnGold(prize.Quantity); Emit(Gold(p)); break;
				case "gems": p.Gems += prize.Quantity; Emit(Gems(p)); break;
				case "spin": r.RewardedSpins += prize.Quantity; break;
				default:
					Item item = p.GetItem(prize.Uid);
					item.Q[prize.Quality] += prize.Quantity;
					Emit("InventoryChangeEvent", item.ToClient());
					break;
			}
			if (useGems && prize.Type != "gems") Emit(Gems(p));

			if (r.Last != 0 && now > r.Last + 2 * period) r.Streak = 0;
			r.Streak++;
			r.Last = now;
			r.Seed = Server.Random.Next(1, int.MaxValue);
			Server.Log("player {0}: roulette slot {1}: {2} {3} x{4} q{5}; streak {6}", p.Id, slot + 1, prize.Type, prize.Uid, prize.Quantity, prize.Quality, r.Streak);
			Emit("UpdateRouletteEvent", r.ToClient(now));
		}

		/// <summary>The daily free spin comes back once its time has come: UpdateRouletteEvent.</summary>
		[Tick]
		void RouletteDailySpin(long now)
		{
			Roulette r = Player.Roulette;
			if (r.Spins > 0 || r.NextAt == 0 || r.NextAt > now) return;
			r.Spins = 1;
			r.NextAt = 0;
			Push(Ev("UpdateRouletteEvent", r.ToClient(now)));
		}
	}
	/// <summary>
	/// The client's wheel (src/Roulette.cs Items, before its unseeded shuffle): for a roulette level,
	/// a seed and a streak, the twelve prizes in slot order, drawn with the client's generator
	/// (src/PRNG.cs) in the same order, so that the prize sent is one the client shows.
	/// </summary>
	public static class RouletteWheel
	{
		public class Prize
		{
			public string Type, Uid;
			public long Quantity, Quality;
		}

		/// <summary>The streak bonuses reached (src/RouletteStreaks.cs from the rouletteStreaks rows up to the streak).</summary>
		class Bonus
		{
			public long Spins, ItemMinQuality, ItemMaxQuality, GemsAdd, ItemMinQuantity = 1, ItemMaxQuantity = 1, SiMin = 1, SiMax = 1, Keys = 1;
			public float GoldMultiplier = 1f;
		}

		public static List<Prize> Slots(StaticData d, Dictionary<string, object> level, long seed, long streak)
		{
			var bonus = new Bonus();
			foreach (var row in d.List("rouletteStreaks").Cast<Dictionary<string, object>>())
			{
				if (row.L("streak") > streak) break;
				string effect = row.S("effect") ?? "";
				string[] parts = effect.Split('-');
				long min = 0, max = 0;
				if (row.S("type") is "item_quantity" or "item_quality" or "si_quantity")
				{
					min = Convert.ToInt64(parts[0]);
					max = parts.Length > 1 ? Convert.ToInt64(parts[1]) : min;
				}
				switch (row.S("type"))
				{
					case "gold_mult": bonus.GoldMultiplier = Convert.ToSingle(effect); break;
					case "item_quantity": bonus.ItemMinQuantity = min; bonus.ItemMaxQuantity = max; break;
					case "item_quality": bonus.ItemMinQuality = min; bonus.ItemMaxQuality = max; break;
					case "si_quantity": bonus.SiMin = min; bonus.SiMax = max; break;
					case "gems_add": bonus.GemsAdd += Convert.ToInt64(effect); break;
					case "key_quantity": bonus.Keys = Convert.ToInt64(effect); break;
					case "spin_quantity": bonus.Spins = Convert.ToInt64(effect); break;
					default: bonus.Spins = 0; break;
				}
			}

			// StaticData.BuildRoulette: items of rare below 3, by level then uid.
			var eligible = d.Records("items").Where(i => i.L("rare") < 3).ToList();
			eligible.Sort((a, b) => a.L("level") != b.L("level") ? a.L("level").CompareTo(b.L("level")) : a.S("uid").CompareTo(b.S("uid")));

			var prng = new Prng(seed);
			var slots = new List<Prize>();
			long itemLevel = level.L("item");
			for (int n = 1; n <= 12; n++)
			{
				// RouletteLevelData.BuildItem: key, key*mult, key-n or key+n.
				string str = level.S("roulette" + n) ?? "", key = str;
				float mult = 1f;
				long add = 0;
				if (str.IndexOf('*') >= 0) { key = str.Split('*')[0]; mult = Convert.ToSingle(str.Split('*')[1]); }
				else if (str.IndexOf('-') >= 0) { key = str.Split('-')[0]; add = -Convert.ToInt64(str.Split('-')[1]); }
				else if (str.IndexOf('+') > 0) { key = str.Split('+')[0]; add = Convert.ToInt64(str.Split('+')[1]); }
				if (key is not ("key" or "si" or "gold" or "gems" or "spin")) key = "item";

				var prize = new Prize { Type = key };
				switch (key)
				{
					case "gems": prize.Quantity = level.L("gems") + add + bonus.GemsAdd; break;
					case "gold": prize.Quantity = Convert.ToInt64(level.L("gold") * mult * bonus.GoldMultiplier); break;
					case "key": prize.Uid = level.S("key"); prize.Quantity = bonus.Keys; break;
					case "spin": prize.Quantity = add + bonus.Spins; break;
					case "item":
					case "si":
						var list = eligible.Where(i => (key == "si" ? i.S("type") == "si" : i.S("type") != "si" && i.S("type") != "ch")
							&& (add >= 0 ? i.L("level") >= itemLevel && i.L("level") <= itemLevel + add : i.L("level") <= itemLevel && i.L("level") >= itemLevel + add)).ToList();
						prize.Uid = list[(int)prng.NextRange(0, list.Count - 1)].S("uid");
						if (key == "si") prize.Quantity = prng.NextRange(bonus.SiMin, bonus.SiMax);
						else
						{
							prize.Quantity = prng.NextRange(bonus.ItemMinQuantity, bonus.ItemMaxQuantity);
							prize.Quality = prng.NextRange(bonus.ItemMinQuality, bonus.ItemMaxQuality);
						}
						break;
				}
				slots.Add(prize);
			}
			return slots;
		}

		/// <summary>The client's Park-Miller generator (src/PRNG.cs), float steps included.</summary>
		class Prng
		{
			long _seed;

			public Prng(long seed)
			{
				_seed = seed % 2147483647;
				if (_seed <= 0) _seed += 2147483646;
			}

			long Next() { return _seed = _seed * 16807 % 2147483647; }
			float NextFloat() { return (Next() - 1f) / 2147483646f; }
			public long NextRange(long min, long max) { return (int)Math.Floor(NextFloat() * (max - min + 1)) + min; }
		}
	}
}
