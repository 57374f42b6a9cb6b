// Stand-in game server, trade market area: browse the market, buy offers and fulfil requests of other players, post, cancel and collect one's own trades.
using System;
using System.Collections.Generic;
using System.Linq;
using static GameServer.Events;

namespace GameServer
{
	/// <summary>
	/// The market is every player's trade slots: a slot holds an offer (items taken from the
	/// poster's inventory, sold one at a time for Data.Gold or Data.Gems) or a request (its price
	/// paid up front, Data.OGold/OGems a unit; the one who fulfils it gets Data.Gold/Gems, the
	/// price less the tax). Data.Quantity is what is still on the market; each unit taken adds one
	/// to Incoming, which the poster collects with TradeProcess: an offer's price less the tax
	/// (tradeTaxGold/Gems is the share kept, as the client's slot shows it), a request's items.
	/// A poster who is online hears of each unit taken at once (UpdateTradeEvent pushed), else in
	/// the trades of the next sign-in.
	/// </summary>
	public partial class Session
	{
		const long MaxRequest = 25;   // TradeDetailControl.MAX_REQUEST

		/// <summary>GetTradeItems {trade:"recent", tradeType}: the listings of that kind, most recently posted first.</summary>
		[Command]
		void GetTradeItems(Command c)
		{
			Emit("GetTradeItemsEvent", D("items", Listings(c.Str("tradeType"), null)));
		}

		/// <summary>
		/// GetTradeItemsByType {itemType, tradeType}: the listings of items of those types
		/// ("ws" or "wd,wa"), or of that item uid (a quest's restriction may name one).
		/// </summary>
		[Command]
		void GetTradeItemsByType(Command c)
		{
			var types = StaticData.SplitList(c.Str("itemType") ?? "");
			Emit("GetTradeItemsEvent", D("items", Listings(c.Str("tradeType"), uid => types.Contains(uid) || types.Contains(Data.Record("items", uid).S("type")))));
		}

		/// <summary>GetTradeItem {itemUid, itemQuality, tradeType}: the listing of one item and quality; count 0 when none is on the market.</summary>
		[Command]
		void GetTradeItem(Command c)
		{
			string uid = c.Str("itemUid");
			long quality = c.Long("itemQuality");
			string type = c.Str("tradeType");
			Emit("GetTradeItemEvent", D("item", Listing(uid, quality, type, OnMarket(type).Where(x => x.Trade.Data.Uid == uid && x.Trade.Data.Quality == quality).ToList())));
		}

		/// <summary>
		/// TradePurchase {itemUid, itemQuality, useGems, cost}: buys one unit of the cheapest offer
		/// of that item and quality in that currency, if it costs no more than cost. Answer:
		/// InventoryChangeEvent and the gold or gems; TradeAlreadyGoneEvent {isMyTrade} when no such
		/// offer is left or the cheapest is the buyer's own. Refused: gems below tradeGemsMinLevel
		/// (unless gems were ever bought), too little gold or gems, no room for the item.
		/// </summary>
		[Command]
		void TradePurchase(Command c)
		{
			Player p = Player;
			string uid = c.Str("itemUid");
			long quality = c.Long("itemQuality");
			bool useGems = c.Bool("useGems");
			var best = OnMarket("offer").Where(x => x.Trade.Data.Uid == uid && x.Trade.Data.Quality == quality && Price(x.Trade, useGems) > 0)
				.OrderBy(x => Price(x.Trade, useGems)).ThenBy(x => x.Trade.Creation).FirstOrDefault();
			if (Gone(best.Trade == null || Price(best.Trade, useGems) > c.Long("cost"), best.Owner)) return;

			long price = Price(best.Trade, useGems);
			Item item = p.GetItem(uid);
			string type = Data.Record("items", uid).S("type");
			long capacity = Json.Long(Modifier.Compute(p)["storage_capacity"]);
			string refusal = useGems && p.Level < Data.ConstLong("tradeGemsMinLevel") && !p.BoughtGems ? "gems below tradeGemsMinLevel"
				: (useGems ? p.Gems : p.Gold) < price ? "not enough " + (useGems ? "gems" : "gold")
				: type == "si" ? (item.Total() >= capacity ? "no room for the item" : null)
				: type != "ch" && InventoryCount(p) >= capacity ? "no room for the item" : null;
			if (refusal != null) { Server.Log("TradePurchase {0}: {1}", uid, refusal); Emit(useGems ? Gems(p) : Gold(p)); return; }

			if (useGems) p.Gems -= price; else p.Gold -= price;
			item.Q[quality]++;
			Emit(Ev("InventoryChangeEvent", item.ToClient()), useGems ? Gems(p) : Gold(p));
			Taken(best.Owner, best.Trade, quality);
		}

		/// <summary>
		/// TradeFulfill {itemUid, itemQuality, useGems, cost, usedItemQuality}: gives one item of
		/// usedItemQuality (no lower than asked) to the best-paying request of that item and
		/// quality in that currency, if it pays at least cost, for its price less the tax. Answer:
		/// InventoryChangeEvent and the gold or gems; TradeAlreadyGoneEvent {isMyTrade} as for a
		/// purchase. Refused when the item isn't held at that quality.
		/// </summary>
		[Command]
		void TradeFulfill(Command c)
		{
			Player p = Player;
			string uid = c.Str("itemUid");
			long quality = c.Long("itemQuality");
			long used = c.Long("usedItemQuality");
			bool useGems = c.Bool("useGems");
			var best = OnMarket("request").Where(x => x.Trade.Data.Uid == uid && x.Trade.Data.Quality == quality && Price(x.Trade, useGems) > 0)
				.OrderByDescending(x => Price(x.Trade, useGems)).ThenBy(x => x.Trade.Creation).FirstOrDefault();
			if (Gone(best.Trade == null || Price(best.Trade, useGems) < c.Long("cost"), best.Owner)) return;

			Item item = p.FindItem(uid);
			if (used < quality || used > 5 || item == null || item.Q[used] <= 0) { Server.Log("TradeFulfill {0}: quality {1} not held", uid, used); return; }

			item.Q[used]--;
			item.Traded++;
			if (useGems) p.Gems += best.Trade.Data.Gems; else p.EarnGold(best.Trade.Data.Gold);
			Emit(Ev("InventoryChangeEvent", item.ToClient()), useGems ? Gems(p) : Gold(p));
			Taken(best.Owner, best.Trade, used);
		}

		/// <summary>
		/// TradeCreateOffer {trade, itemQuantity, itemUid, itemQuality, gold, gems}: puts up to
		/// tradeMaxQuantity held items of that quality on the market in a free slot, priced in
		/// one currency (gold 2..tradeMaxGold or gems tradeMinGems..tradeMaxGems a unit). Answer:
		/// InventoryChangeEvent, UpdateTradeEvent (the inventory first: the trade's panel shows the stock left).
		/// </summary>
		[Command]
		void TradeCreateOffer(Command c)
		{
			Player p = Player;
			Trade t = FreeTrade(c);
			string uid = c.Str("itemUid");
			long quantity = c.Long("itemQuantity"), quality = c.Long("itemQuality");
			Item item = p.FindItem(uid);
			string refusal = t == null ? "no free trade slot"
				: item == null || quality < 0 || quality > 5 ? "item not held"
				: quantity < 1 || quantity > Data.ConstLong("tradeMaxQuantity") ? "quantity out of range"
				: item.Q[quality] < quantity ? "not enough items" : PriceRefusal(c);
			if (refusal != null) { Refuse(c, refusal); return; }

			item.Q[quality] -= quantity;
			Post(t, "offer", uid, quality, quantity, c.Long("gold"), c.Long("gems"), c.Long("gold"), c.Long("gems"));
			Emit(Ev("InventoryChangeEvent", item.ToClient()), Ev("UpdateTradeEvent", t.ToClient(Clock.Now)));
		}

		/// <summary>
		/// TradeCreateRequest {trade, itemQuantity, itemUid, itemQuality, gold, gems}: asks for
		/// 1..25 of an item of the player's level or lower (quality 0 for "si" and "ch"), paying
		/// price × quantity now. Answer: the gold or gems, UpdateTradeEvent.
		/// </summary>
		[Command]
		void TradeCreateRequest(Command c)
		{
			Player p = Player;
			Trade t = FreeTrade(c);
			string uid = c.Str("itemUid");
			long quantity = c.Long("itemQuantity"), quality = c.Long("itemQuality");
			long gold = c.Long("gold"), gems = c.Long("gems");
			var data = Data.Record("items", uid);
			string refusal = t == null ? "no free trade slot"
				: data == null || data.L("level") > p.Level ? "item unknown or above the player's level"
				: quality < 0 || quality > 5 || quality > 0 && data.S("type") is "si" or "ch" ? "quality out of range"
				: quantity < 1 || quantity > MaxRequest ? "quantity out of range"
				: PriceRefusal(c) ?? ((gold > 0 ? p.Gold : p.Gems) < (gold + gems) * quantity ? "not enough " + (gold > 0 ? "gold" : "gems") : null);
			if (refusal != null) { Refuse(c, refusal); return; }

			if (gold > 0) p.Gold -= gold * quantity; else p.Gems -= gems * quantity;
			Post(t, "request", uid, quality, quantity, AfterTax(gold, false), AfterTax(gems, true), gold, gems);
			Emit(gold > 0 ? Gold(p) : Gems(p), Ev("UpdateTradeEvent", t.ToClient(Clock.Now)));
		}

		/// <summary>
		/// TradeCancel {trade}: takes a trade off the market: what came in is collected, the
		/// offer's items left go back, the request's price for the units left is refunded. An
		/// offer that sold nothing cancelled within tradeCancelDelayCooldown seconds of its posting
		/// leaves the slot cooling down for tradeCancelCooldown seconds (Trade.willBeInCooldown).
		/// Answer: what came back (gold, gems, InventoryChangeEvent), then UpdateTradeEvent.
		/// </summary>
		[Command]
		void TradeCancel(Command c)
		{
			Player p = Player;
			Trade t = TradeOf(c);
			if (t == null || t.Creation == 0) { Server.Log("TradeCancel {0}: no trade there", c.Str("trade")); if (t != null) Emit("UpdateTradeEvent", t.ToClient(Clock.Now)); return; }

			long now = Clock.Now;
			Collect(p, t);
			TradeData d = t.Data;
			if (d.Type == "offer")
			{
				Item item = p.GetItem(d.Uid);
				item.Q[d.Quality] += d.Quantity;
				Emit("InventoryChangeEvent", item.ToClient());
			}
			else
			{
				if (d.OGold > 0) p.Gold += d.OGold * d.Quantity; else p.Gems += d.OGems * d.Quantity;
				Emit(d.OGold > 0 ? Gold(p) : Gems(p));
			}
			if (d.Type == "offer" && !t.HasSold && now < t.Creation + Data.ConstLong("tradeCancelDelayCooldown") * 1000)
			{
				t.Cooldown = Data.ConstLong("tradeCancelCooldown");
				t.CooldownAt = now + t.Cooldown * 1000;
			}
			t.Clear();
			Emit("UpdateTradeEvent", t.ToClient(now));
		}

		/// <summary>
		/// TradeProcess {trade}: collects what came in (an offer's proceeds, a request's items);
		/// a trade with nothing left on the market frees its slot. Answer: the gold or gems and
		/// InventoryChangeEvent (the item's traded count, a request's items), then UpdateTradeEvent.
		/// </summary>
		[Command]
		void TradeProcess(Command c)
		{
			Trade t = TradeOf(c);
			if (t == null || t.Incoming <= 0) { Server.Log("TradeProcess {0}: nothing to collect", c.Str("trade")); if (t != null) Emit("UpdateTradeEvent", t.ToClient(Clock.Now)); return; }

			Collect(Player, t);
			if (t.Data.Quantity == 0) t.Clear();
			Emit("UpdateTradeEvent", t.ToClient(Clock.Now));
		}

		/// <summary>Every player's trades of that kind with units still on the market.</summary>
		static IEnumerable<(Player Owner, Trade Trade)> OnMarket(string type)
		{
			return Server.Store.Players.SelectMany(o => o.Trades.Where(t => !t.Locked && t.Creation > 0 && t.Data.Type == type && t.Data.Quantity > 0).Select(t => (o, t)));
		}

		/// <summary>The listings (TradeItemData) of the trades of that kind whose item uid passes the filter, one per item and quality, the most recently posted first.</summary>
		static List<object> Listings(string type, Func<string, bool> filter)
		{
			return OnMarket(type).Where(x => filter == null || filter(x.Trade.Data.Uid))
				.GroupBy(x => (x.Trade.Data.Uid, x.Trade.Data.Quality))
				.OrderByDescending(g => g.Max(x => x.Trade.Creation))
				.Select(g => (object)Listing(g.Key.Uid, g.Key.Quality, type, g.ToList())).ToList();
		}

		/// <summary>One item and quality on the market: the best price in each currency (the lowest offer, the highest request; 0 when none) and the units there.</summary>
		static Dictionary<string, object> Listing(string uid, long quality, string type, List<(Player Owner, Trade Trade)> trades)
		{
			long Best(bool gems)
			{
				var prices = trades.Select(x => Price(x.Trade, gems)).Where(v => v > 0).ToList();
				return prices.Count == 0 ? 0 : type == "offer" ? prices.Min() : prices.Max();
			}
			return D("itemUid", uid, "quality", quality, "gold", Best(false), "gems", Best(true), "count", trades.Sum(x => x.Trade.Data.Quantity));
		}

		static long Price(Trade t, bool gems) { return gems ? t.Data.Gems : t.Data.Gold; }

		/// <summary>A price less the tax, as the client shows it: floor(max(1, price × tradeTaxGold/Gems)); 0 stays 0.</summary>
		static long AfterTax(long price, bool gems)
		{
			return price <= 0 ? 0 : (long)MathF.Floor(MathF.Max(1, price * (float)Server.Data.ConstDouble(gems ? "tradeTaxGems" : "tradeTaxGold")));
		}

		/// <summary>Answers TradeAlreadyGoneEvent when the trade is gone, or the best one is the player's own; true then.</summary>
		bool Gone(bool gone, Player owner)
		{
			if (!gone && owner != Player) return false;
			Server.Log("trade {0}", gone ? "gone" : "is the player's own");
			Emit("TradeAlreadyGoneEvent", D("isMyTrade", !gone));
			return true;
		}

		/// <summary>One unit of a trade was taken (bought, or given at that quality): the poster hears of it if online.</summary>
		static void Taken(Player owner, Trade t, long quality)
		{
			t.Data.Quantity--;
			t.Incoming++;
			t.HasSold = true;
			if (t.Data.Type == "request") t.Received.Add(quality);
			Server.LiveSession(owner.Id)?.Push(Ev("UpdateTradeEvent", t.ToClient(Clock.Now)));
		}

		/// <summary>Gives the poster what came in: an offer's proceeds, a request's items (each at the quality it was given).</summary>
		void Collect(Player p, Trade t)
		{
			if (t.Incoming <= 0) return;
			TradeData d = t.Data;
			Item item = p.GetItem(d.Uid);
			item.Traded += t.Incoming;
			if (d.Type == "offer")
			{
				if (d.Gold > 0) p.EarnGold(t.Incoming * AfterTax(d.Gold, false)); else p.Gems += t.Incoming * AfterTax(d.Gems, true);
				Emit(d.Gold > 0 ? Gold(p) : Gems(p));
			}
			else
			{
				foreach (long q in t.Received) item.Q[q]++;
			}
			Emit("InventoryChangeEvent", item.ToClient());
			t.Incoming = 0;
			t.Received.Clear();
		}

		/// <summary>Puts a trade in its slot.</summary>
		void Post(Trade t, string type, string uid, long quality, long quantity, long gold, long gems, long oGold, long oGems)
		{
			Player p = Player;
			t.Clear();
			t.Creation = Clock.Now;
			t.Cooldown = 0;
			t.CooldownAt = 0;
			t.Data = new TradeData
			{
				Type = type, UserName = p.PlayerName, UserId = p.Id, Uid = uid,
				Gold = gold, Gems = gems, OGold = oGold, OGems = oGems, Quality = quality, Quantity = quantity,
			};
		}

		/// <summary>A price in exactly one currency, in its range: gold 2..tradeMaxGold (the client's floor), gems tradeMinGems..tradeMaxGems.</summary>
		string PriceRefusal(Command c)
		{
			long gold = c.Long("gold"), gems = c.Long("gems");
			return (gold > 0) == (gems > 0) ? "a price in one currency needed"
				: gold > 0 && (gold < 2 || gold > Data.ConstLong("tradeMaxGold")) ? "gold price out of range"
				: gems > 0 && (gems < Data.ConstLong("tradeMinGems") || gems > Data.ConstLong("tradeMaxGems")) ? "gems price out of range" : null;
		}

		/// <summary>Logs a refused creation and sends the slot as it is.</summary>
		void Refuse(Command c, string refusal)
		{
			Server.Log("{0} {1} in slot {2}: {3}", c.Name, c.Str("itemUid"), c.Str("trade"), refusal);
			Trade t = TradeOf(c);
			if (t != null) Emit("UpdateTradeEvent", t.ToClient(Clock.Now));
		}

		Trade TradeOf(Command c)
		{
			long index = c.Long("trade");
			return Player.Trades.FirstOrDefault(t => t.Index == index);
		}

		/// <summary>The slot named by "trade" if it is unlocked, holds nothing and isn't cooling down.</summary>
		Trade FreeTrade(Command c)
		{
			Trade t = TradeOf(c);
			return t != null && !t.Locked && t.Creation == 0 && t.Incoming == 0 && t.CooldownAt <= Clock.Now ? t : null;
		}
	}
}
