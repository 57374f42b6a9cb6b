// Stand-in game server, customers area: customers entering the shop, the sale dialog (VisitorDialog) and the energy refill.
using System;
using System.Collections.Generic;
using System.Linq;
using static GameServer.Events;

namespace GameServer
{
	public partial class Session
	{
		/// <summary>Seconds between two customers entering the shop while a place is free.</summary>
		const long VisitorEverySeconds = 5;

		/// <summary>
		/// Customers come in: a free place of the shop (unlocked and within the shop level's
		/// maximumVisitors) gets a time VisitorEverySeconds after the latest one planned; when it
		/// comes, a customer takes it (pushed as VisitorEnterEvent). While the player can't speak to
		/// customers yet (the sell_item tutorial, as User.CanSpeakToVisitor), one place at most is
		/// taken, and only by a customer asking for an item the player holds: the tutorial's sale.
		/// </summary>
		[Tick]
		void VisitorsEnter(long now)
		{
			Player p = Player;
			var tutorial = Data.Record("tutorials", "sell_item");
			bool learning = p.Level <= tutorial.L("level") && !p.Tutorials.Has(tutorial.L("index"));
			long places = learning ? 1 : Data.At("shopLevels", p.ShopLevel).L("maximumVisitors");
			if (learning && p.Visitors.Any(x => x.Uid != null)) return;
			foreach (Visitor v in p.Visitors.Where(x => !x.Locked && x.Index < places && x.Uid == null))
			{
				if (v.EnterAt == 0)
					v.EnterAt = Math.Max(now, p.Visitors.Max(x => x.EnterAt)) + VisitorEverySeconds * 1000;
				else if (now >= v.EnterAt && NewCustomer(p, v, learning))
					Push(Ev("VisitorEnterEvent", v.ToClient()));
			}
		}

		/// <summary>
		/// Fills the place with a customer of the static data whose level the player has reached,
		/// who is neither in the shop nor away on a quest. Its level is the player's; it asks for an
		/// item it can use (its proficiency for the type is not empty) whose level is within
		/// min/maxCustomerItemLevelDelta of its own. Sellers make up visitorPercentageToBeSeller of
		/// the customers that came (rounded: with 0.15 the 4th, 10th, 17th...); a seller offers such
		/// an item; a buyer asks, with visitorItemInStockProbability, for one the player holds (at a
		/// quality held and not disabled), else with visitorItemCraftableProbability for one the
		/// player can craft, else for any. While learning (see VisitorsEnter) the first customer in
		/// the data's order that can use an item held comes, as a buyer of it. Seed is the
		/// compliment roll's; racks the energy the placed racks give per item type (",type:bonus").
		/// False when no customer fits.
		/// </summary>
		bool NewCustomer(Player p, Visitor v, bool learning)
		{
			var rnd = Server.Random;
			long level = p.Level;
			long min = level + Data.ConstLong("minCustomerItemLevelDelta"), max = level + Data.ConstLong("maxCustomerItemLevelDelta");
			var present = p.Visitors.Where(x => x.Uid != null).Select(x => x.Uid).ToHashSet();
			var customers = Data.Records("customers")
				.Where(c => c.L("level") <= level && !present.Contains(c.S("uid")) && !(p.FindHero(c.S("uid"))?.QuestAt < 0)).ToList();
			if (!learning) customers = customers.OrderBy(_ => rnd.Next()).ToList();
			double share = Data.ConstDouble("visitorPercentageToBeSeller");
			bool seller = !learning && Math.Round((p.VisitorsCame + 1) * share, MidpointRounding.AwayFromZero) > Math.Round(p.VisitorsCame * share, MidpointRounding.AwayFromZero);
			foreach (var c in customers)
			{
				var items = Data.Records("items").Where(i => i.L("level") >= min && i.L("level") <= max && !string.IsNullOrEmpty(c.S(i.S("type")))).ToList();
				var held = items.SelectMany(i => Enumerable.Range(0, 6).Where(q => p.FindItem(i.S("uid")) is Item it && it.Q[q] > 0 && !it.Disabled[q])
					.Select(q => (uid: i.S("uid"), q: (long)q))).ToList();
				var craftable = items.Where(i => p.FindItem(i.S("uid"))?.CanCraft == true).Select(i => (uid: i.S("uid"), q: 0L)).ToList();
				var choice = items.Select(i => (uid: i.S("uid"), q: 0L)).ToList();
				if (learning) choice = held;
				else if (!seller && held.Count > 0 && rnd.NextDouble() < Data.ConstDouble("visitorItemInStockProbability")) choice = held;
				else if (!seller && craftable.Count > 0 && rnd.NextDouble() < Data.ConstDouble("visitorItemCraftableProbability")) choice = craftable;
				if (choice.Count == 0) continue;
				var (uid, quality) = choice[learning ? 0 : rnd.Next(choice.Count)];

				p.VisitorsCame++;
				v.Uid = c.S("uid");
				v.Type = seller ? "seller" : "buyer";
				v.Level = level;
				v.RequestedUid = uid;
				v.RequestedQuality = quality;
				v.Complimented = v.Discounted = v.Surcharged = false;
				v.Bargain = v.Surcharge = v.Discount = v.CountChange = 0;
				v.Seed = rnd.Next(1, int.MaxValue);
				v.Racks = string.Concat(p.Modules.Where(m => !m.InLimbo && m.Data != null && !string.IsNullOrEmpty(m.Data.S("energyItemtype")))
					.GroupBy(m => m.Data.S("energyItemtype")).Select(g => "," + g.Key + ":" + g.Sum(m => m.Data.L("energyBonus"))));
				v.EnterAt = 0;
				Server.Log("customer {0} enters place {1}: {2} {3} q{4}", v.Uid, v.Index, v.Type, uid, quality);
				return true;
			}
			return false;
		}

		/// <summary>
		/// VisitorDialog {visitor: place index, dialogs: [{d, o}]}: the player's actions with the
		/// customer of that place, in order, by the rules the client shows (Visitor.cs,
		/// DialogControl.cs). Energy stays within 0..energy_capacity.
		///   compliment  once; succeeds when the first roll of PRNG(seed) is below sociability/10:
		///               + ComplimentEnergyGain, else -1; needs energy above 0
		///   discount    buyer, requested item held, no discount or surcharge yet: + DiscountEnergyCost
		///   surcharge   likewise, needs SurchargeEnergyCost: - that
		///   suggest     o = "uid:quality" of a suggestable item held, no discount or surcharge yet,
		///               needs its suggest cost: - that; the customer now asks for it
		///   bargain     seller, fewer than sellerBargainMax bargains, needs BargainEnergyCost: - that
		///   sell        buyer, requested item held at the requested quality: gold + sell price, the
		///               item -1 (sold +1), energy + rack bonus, xp + the item's xp; the customer leaves
		///   buy         seller, gold for the buy price, room in the storage: gold - price, the item +1,
		///               energy + rack bonus; the customer leaves
		///   refuse      energy + surcharge taken - discount given; the customer leaves
		/// An action that breaks its rule is refused with those after it. The reply holds the place
		/// (VisitorUpdateEvent) and the energy as they now are, and the gold, item and xp changes.
		/// </summary>
		[Command]
		void VisitorDialog(Command c)
		{
			Player p = Player;
			Visitor v = p.Visitors.FirstOrDefault(x => x.Index == c.Long("visitor"));
			if (v == null || v.Uid == null)
			{
				Server.Log("VisitorDialog: nobody at place {0}", c.Long("visitor"));
				if (v != null) Emit(Ev("VisitorUpdateEvent", v.ToClient()));
				Emit(Energy(p));
				return;
			}
			var customer = Data.Record("customers", v.Uid);
			long before = p.Gold;
			var changedItems = new List<Item>();
			long xp = 0;
			foreach (var entry in c.List("dialogs"))
			{
				var dialog = entry as Dictionary<string, object> ?? new Dictionary<string, object>();
				string action = dialog.S("d");
				var requested = Data.Record("items", v.RequestedUid);
				Item held = p.FindItem(v.RequestedUid);
				bool inStock = held != null && held.Q[v.RequestedQuality] > 0;
				string refusal = null;
				switch (action)
				{
					case "compliment":
						if (v.Complimented || p.Energy <= 0) { refusal = "already complimented or no energy"; break; }
						v.Complimented = true;
						bool success = new Prng(v.Seed).NextFloat() < customer.L("sociability") / 10f;
						SetEnergy(p, success ? p.Energy + ComplimentGain(p) : p.Energy - 1);
						break;
					case "discount":
						if (v.Type != "buyer" || v.Discounted || v.Surcharged || !inStock) { refusal = "no discount possible"; break; }
						v.Discount = EnergyCost(customer, requested, "energyDiscountLevelRatio", true);
						v.Discounted = true;
						SetEnergy(p, p.Energy + v.Discount);
						break;
					case "surcharge":
					{
						long cost = EnergyCost(customer, requested, "energySurchargeLevelRatio", false);
						if (v.Type != "buyer" || v.Discounted || v.Surcharged || !inStock || p.Energy < cost) { refusal = "no surcharge possible"; break; }
						v.Surcharge = cost;
						v.Surcharged = true;
						SetEnergy(p, p.Energy - cost);
						break;
					}
					case "suggest":
					{
						string[] o = (dialog.S("o") ?? "").Split(':');
						long quality = o.Length > 1 && long.TryParse(o[1], out long q) && q >= 0 && q < 6 ? q : -1;
						var item = Data.Record("items", o[0]);
						Item own = p.FindItem(o[0]);
						long delta = item.L("level") - v.Level;
						if (v.Type != "buyer" || v.Discounted || v.Surcharged || item == null || quality < 0 || own == null || own.Q[quality] <= 0 || own.Disabled[quality]
							|| string.IsNullOrEmpty(customer.S(item.S("type"))) || (o[0] == v.RequestedUid && quality == v.RequestedQuality)
							|| delta < Data.ConstLong("minCustomerSuggestLevelDelta") || delta > Data.ConstLong("maxCustomerSuggestLevelDelta"))
						{
							refusal = "not a suggestable item";
							break;
						}
						long cost = SuggestCost(v, customer, item, requested);
						if (p.Energy < cost) { refusal = "not enough energy"; break; }
						v.RequestedUid = o[0];
						v.RequestedQuality = quality;
						v.CountChange++;
						SetEnergy(p, p.Energy - cost);
						break;
					}
					case "bargain":
					{
						long cost = EnergyCost(customer, requested, "energyBargainLevelRatio", true);
						if (v.Type != "seller" || v.Bargain >= Data.ConstDouble("sellerBargainMax") || p.Energy < cost) { refusal = "no bargain possible"; break; }
						v.Bargain++;
						SetEnergy(p, p.Energy - cost);
						break;
					}
					case "sell":
						if (v.Type != "buyer" || !inStock) { refusal = "the item is not held"; break; }
						p.Gold += SellPrice(v, held);
						p.AchStats["gold"] = p.AchStats.GetValueOrDefault("gold") + SellPrice(v, held);
						held.Q[v.RequestedQuality]--;
						held.Sold++;
						changedItems.Add(held);
						SetEnergy(p, p.Energy + RackBonus(v, requested));
						xp += requested.L("xp");
						Leave(v);
						break;
					case "buy":
					{
						long price = BuyPrice(v, requested);
						long stored = p.Inventory.Where(i => Data.Record("items", i.Uid).S("type") is string t && t != "si" && t != "ch").Sum(i => i.Total());
						if (v.Type != "seller" || p.Gold < price || Json.Long(Modifier.Compute(p)["storage_capacity"]) <= stored) { refusal = "not enough gold or room"; break; }
						p.Gold -= price;
						Item item = p.GetItem(v.RequestedUid);
						item.Q[v.RequestedQuality]++;
						changedItems.Add(item);
						SetEnergy(p, p.Energy + RackBonus(v, requested));
						Leave(v);
						break;
					}
					case "refuse":
						SetEnergy(p, p.Energy + (v.Surcharged && v.Surcharge > 0 ? v.Surcharge : 0) - (v.Discounted && v.Discount > 0 ? v.Discount : 0));
						Leave(v);
						break;
					default:
						refusal = "unknown action";
						break;
				}
				if (refusal != null)
				{
					Server.Log("VisitorDialog: {0} refused ({1}); the actions after it too", action, refusal);
					break;
				}
				if (v.Uid == null) break;
			}

			Server.Log("VisitorDialog place {0}: energy {1}, gold {2}{3}", v.Index, p.Energy, p.Gold, v.Uid == null ? ", the customer leaves" : "");
			Emit(Ev("VisitorUpdateEvent", v.ToClient()));
			Emit(Energy(p));
			if (p.Gold != before) Emit(Gold(p));
			foreach (Item item in changedItems.Distinct()) Emit(Ev("InventoryChangeEvent", item.ToClient()));
			if (xp > 0) Emit(Fame.GainXp(p, xp).ToArray());
		}

		/// <summary>
		/// RefillEnergy {gemsPrediction}: fills the energy up to energy_capacity for energyRefillCost
		/// gems; refused (nothing changes) when the player's gems don't cover it, when the client's
		/// price is not that cost, or when the energy is full. The reply gives the energy and gems.
		/// </summary>
		[Command]
		void RefillEnergy(Command c)
		{
			Player p = Player;
			long cost = Data.ConstLong("energyRefillCost");
			long capacity = Json.Long(Modifier.Compute(p)["energy_capacity"]);
			if (c.Long("gemsPrediction") != cost || p.Gems < cost || p.Energy >= capacity)
				Server.Log("RefillEnergy refused: cost {0}, client's {1}, gems {2}, energy {3}/{4}", cost, c.Long("gemsPrediction"), p.Gems, p.Energy, capacity);
			else
			{
				p.Gems -= cost;
				p.Energy = capacity;
			}
			Emit(Energy(p), Gems(p));
		}

		// The client's rules (Visitor.cs, DialogControl.cs), in its float arithmetic.

		/// <summary>The place is free again: its request is cleared (Visitor.Reset), the next customer is planned by the tick.</summary>
		static void Leave(Visitor v)
		{
			v.Uid = null;
			v.Type = null;
			v.Complimented = v.Discounted = v.Surcharged = false;
			v.Level = v.Bargain = v.CountChange = v.RequestedQuality = 0;
			v.RequestedUid = null;
			v.EnterAt = 0;
		}

		void SetEnergy(Player p, long energy)
		{
			p.Energy = Math.Max(0, Math.Min(Json.Long(Modifier.Compute(p)["energy_capacity"]), energy));
		}

		float ConstF(string name) { return (float)Data.ConstDouble(name); }

		static float RealRound(float x) { return (float)Math.Round((double)x, MidpointRounding.AwayFromZero); }

		/// <summary>Visitor.GetEnergyCost: item level × ratio, scaled by the customer's proficiency for the type and its intelligence and patience; at least 1.</summary>
		long EnergyCost(Dictionary<string, object> customer, Dictionary<string, object> item, string ratio, bool inverted)
		{
			if (item == null || customer == null) return 0;
			float price = item.L("level") * ConstF(ratio);
			string prof = customer.S(item.S("type"));
			string mult = prof == "B" ? "energyProfBMult" : prof == "C" ? "energyProfCMult" : string.IsNullOrEmpty(prof) ? "energyProfDMult" : null;
			if (mult != null) price = inverted ? price / ConstF(mult) : price * ConstF(mult);
			float multiplier = 1.0f;
			multiplier += ConstF("energyIntelligenceMultiplier") * ((customer.L("intelligence") - 5.0f) / 5.0f);
			multiplier += ConstF("energyPatienceMultiplier") * ((customer.L("patience") - 5.0f) / 5.0f);
			price *= multiplier;
			return (long)Math.Max(1f, RealRound(price));
		}

		/// <summary>Visitor.GetSuggestEnergyCost: the suggest cost × (changes + 1), halved (floor) for an item of the requested type; at least 1.</summary>
		long SuggestCost(Visitor v, Dictionary<string, object> customer, Dictionary<string, object> item, Dictionary<string, object> requested)
		{
			long energy = EnergyCost(customer, item, "energySuggestLevelRatio", false) * (v.CountChange + 1);
			if (item.S("type") == requested.S("type")) energy = (long)MathF.Floor(energy / 2f);
			return Math.Max(1, energy);
		}

		/// <summary>Visitor.ComplimentEnergyGain: energyComplimentRefillRatio of the missing energy, at least 2.</summary>
		long ComplimentGain(Player p)
		{
			long max = Json.Long(Modifier.Compute(p)["energy_capacity"]);
			long percent = Convert.ToInt64(ConstF("energyComplimentRefillRatio") * 100);
			return Math.Max(2, (max - p.Energy) * 100 * percent / 10000);
		}

		/// <summary>Visitor.GetSellPrice: the held item's price at its quality, × surchargeRatio or else × discountRatio.</summary>
		long SellPrice(Visitor v, Item held)
		{
			double price = held.Price;
			if (v.RequestedQuality > 0) price = Math.Floor(price * ConstF("quality" + v.RequestedQuality + "Multiplier"));
			if (v.Surcharged) price = RealRound((float)price * ConstF("surchargeRatio"));
			else if (v.Discounted) price = RealRound((float)price * ConstF("discountRatio"));
			return (long)price;
		}

		/// <summary>Visitor.GetBuyPrice: floor(price × sellerBaseRatio), each bargain taking off what sellerBargainRatio cuts (at least 1).</summary>
		long BuyPrice(Visitor v, Dictionary<string, object> item)
		{
			float price = MathF.Floor(item.L("price") * ConstF("sellerBaseRatio"));
			for (int i = 0; i < v.Bargain; i++)
				price -= Math.Max(1f, price - RealRound(price * ConstF("sellerBargainRatio")));
			return (long)price;
		}

		/// <summary>Visitor.GetRackBonus: the racks' energy for the item's type, 1 without.</summary>
		static long RackBonus(Visitor v, Dictionary<string, object> item)
		{
			var m = System.Text.RegularExpressions.Regex.Match(v.Racks ?? "", "," + item.S("type") + ":([0-9]+)");
			return m.Success ? long.Parse(m.Groups[1].Value) : 1;
		}

		/// <summary>The client's PRNG (PRNG.cs): the compliment's roll.</summary>
		class Prng
		{
			long _seed;
			public Prng(long seed) { _seed = seed % 2147483647; if (_seed <= 0) _seed += 2147483646; }
			public float NextFloat() { _seed = _seed * 16807 % 2147483647; return (_seed - 1f) / 2147483646f; }
		}
	}
}
