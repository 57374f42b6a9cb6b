/*
 * Exercises the trade market in two ways. Three tests drive a game client through the trade house
 * screens, and three send commands straight to the server as raw devices, to pin down the rules
 * those screens rest on. Every test starts its own server, so no two tests share offers. Raw
 * devices seed the market or play the other side of a trade, and TradeCommands keeps the argument
 * order of the three trade commands in one place. Each gold and gem figure asserted below follows
 * from the starting amounts and the tax, traced at its step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Tests
{
	/// <summary>Trade market jobs: browse, buy, fulfil, offer, request, cancel, collect, unlock trade slots.</summary>
	public class TradeTests
	{
		// Each test has a market of its own: a server of its own.
		// A new player: 1000 gold, 30 gems, level 1, one trade slot (the next: 40 gems, or 1000 gold from level 7).
		// Trades keep 90% (tradeTaxGold/Gems 0.9): a knife sold for 30 gold brings 27, a request paying 25 gives 22.

		[Fact]
		public void APlayerBrowsesTheOffersAndRequestsOfAnotherByTypeAndLooksOneUp()
		{
			using var server = new Server();
			using var seller = Raw.Device(server, "trade-browse-seller");
			seller.Cheat("give(knife,2)", "give(ironcap,1)", "give(gems,200)");
			// The first unlock costs 40 gems and the second 100; the 200 given plus the 30 held
			// cover both, for three slots.
			seller.Send("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", 40, "kind", "trades");
			seller.Send("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", 100, "kind", "trades");
			// Post's arguments run slot, item, quantity, quality, gold, gems: two knives for 30
			// gold each in slot 0.
			seller.Post("TradeCreateOffer", 0, "knife", 2, 0, 30, 0);
			// Priced in gems only; the filter clicked below hides it while the knives stay listed.
			seller.Post("TradeCreateOffer", 1, "ironcap", 1, 0, 0, 5);
			seller.Post("TradeCreateRequest", 2, "walkingstick", 3, 0, 25, 0);

			using var client = new Client(server, "trade-browse");
			client.SignIn();
			client.SkipTutorials();
			OpenTradeHouse(client);
			// WaitFor's result is screen text, which the next asserts search.
			var offers = client.WaitFor("itemPrice \"30\"");
			Assert.Contains("itemPrice \"5\"", offers);   // the iron cap for gems
			Assert.Contains("itemQuantity \"x2\"", offers);
			client.Do("click filter_wd");
			client.Gone("itemPrice \"5\"");
			client.Do("click itemPrefab(Clone)/selectionButton");
			var detail = Client.Block(client.WaitFor("buyConfirmationPrefab"), "buyConfirmationPrefab");
			Assert.Contains("itemName \" Knife\"", detail);
			Assert.Contains("tradeQuantityLeft \"x2\"", detail);
			client.Do("click buyConfirmationPrefab(Clone)/exitButton");
			client.Do("wait 1");   // the list asks the market again: one command at a time

			// The requests of the same filter: none is a dagger; all of them: the walking sticks, which this player
			// can't fill holding none.
			client.Do("click requestButton");
			// Under the filter still set, the request list must empty before the filter is
			// changed.
			client.Gone("itemPrefab(Clone)");
			client.Do("click filter_all");
			// 22 is the 25 offered, less the tax.
			var requests = Client.Block(client.WaitFor("itemPrice \"22\""), "itemPrefab(Clone)");
			Assert.Contains("selectionButton [button, disabled]", requests);
			Assert.Contains("itemQuantity \"x3\"", requests);
			Assert.Contains("inventoryQuantity \"0\"", requests);
			Assert.True(client.Quit());
		}

		[Fact]
		public void APlayerBuysAnotherPlayersOfferAndFillsTheirRequestUntilTheOfferIsGone()
		{
			using var server = new Server();
			using var other = Raw.Device(server, "trade-buy-other");
			other.Cheat("give(knife,2)", "give(gems,100)");
			other.Send("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", 40, "kind", "trades");
			other.Post("TradeCreateOffer", 0, "knife", 2, 0, 30, 0);
			other.Post("TradeCreateRequest", 1, "walkingstick", 2, 0, 25, 0);   // 950 gold left

			using var client = new Client(server, "trade-buy");
			client.SignIn();
			client.SkipTutorials();
			// One walking stick, enough to fill one of the two the other player asks for.
			client.Cheat("give(walkingstick,1)");
			OpenTradeHouse(client);
			client.WaitFor("itemPrice \"30\"");
			client.Do("click itemPrefab(Clone)/selectionButton");
			client.WaitFor("itemName \" Knife\"");
			client.Do("click goldButton");
			// 1000 less the 30 paid.
			client.WaitFor("textGold \"970\"");
			// One of the two knives is left, shown in the detail that stays open.
			client.WaitFor("tradeQuantityLeft \"x1\"");

			// The other takes the last knife off the market (and collects the 27 gold of the one sold): it's gone.
			var cancel = other.Send("command", "TradeCancel", "trade", 0);
			// 950 left after the request held 50, plus 27 for the knife sold (30 less the tax).
			Assert.Equal(977, Raw.Long(cancel, "GoldChangeEvent", "gold"));
			// The unsold knife comes back to the other player.
			Assert.Equal(1, Raw.Long(cancel, "InventoryChangeEvent", "q"));
			// Buying again from the detail that still shows x1 meets the cancelled trade.
			client.Do("click goldButton");
			client.WaitFor("This trade is already gone.");
			client.WaitFor("tradeQuantityLeft \"x0\"");
			client.Do("click buyConfirmationPrefab(Clone)/exitButton");
			client.Do("wait 1");   // the list asks the market again: one command at a time

			client.Do("click requestButton");
			client.WaitFor("itemPrice \"22\"");
			client.Do("click itemPrefab(Clone)/selectionButton");
			client.WaitFor("itemName \" Walking Stick\"");
			client.Do("click goldButton");
			// 970 plus the 22 the request pays after tax.
			client.WaitFor("textGold \"992\"");
			// The asker collects the walking stick the client gave.
			var collected = other.Send("command", "TradeProcess", "trade", 1);
			Assert.Equal("walkingstick", Raw.Event(collected, "InventoryChangeEvent").Value.GetProperty("uid").GetString());
			Assert.Equal(1, Raw.Long(collected, "InventoryChangeEvent", "q"));
			Assert.True(client.Quit());
		}

		[Fact]
		public void APlayerPostsAnOfferAndARequestCollectsWhatOthersTookAndCancels()
		{
			using var server = new Server();
			using (var client = new Client(server, "trade-post"))
			{
				client.SignIn();
				client.SkipTutorials();
				// Three knives: two go on offer and one stays, which inStock checks below.
				client.Cheat("give(knife,3)");
				OpenTradeHouse(client);
				client.Do("click myStuffButton");
				client.Do("click creationOfferButton");
				client.WaitFor("InventoryItemCardControl_TradeOffer_knife");
				client.Do("click InventoryItemCardControl_TradeOffer_knife/selectionButton");
				client.WaitFor("title2 \"Knife\"");
				client.Do("type amountInput");   // left empty: the lowest price, 2 gold
				Assert.Contains("amount \"2\"", client.Screen());
				client.Do("type amountInput 30");
				// One press takes the quantity to 2, as quantityText x2 confirms.
				client.Do("click quantityPlus");
				client.Do("click createButton");
				var posted = client.WaitFor("kindText \"Offer\"");
				Assert.Contains("quantityText \"x2\"", posted);
				Assert.Contains("inStock \"1\"", posted);

				using (var buyer = Raw.Device(server, "trade-post-buyer"))
					Assert.Equal(970, Raw.Long(buyer.Send("command", "TradePurchase", "itemUid", "knife", "itemQuality", 0, "useGems", false, "cost", 30), "GoldChangeEvent", "gold"));
				client.WaitFor("offerQuantity \"x27\"");
				client.Do("click tradingSlotPrefab(Clone)/button 1");
				// 1000 plus the 27 collected for the knife sold.
				client.WaitFor("textGold \"1,027\"");
				client.Do("click cancelButton");
				client.Do("click positiveButton");
				var cancelled = client.WaitFor("creationOfferButton");   // something sold: no cooldown
				// 3 knives, less the 2 posted, plus the 1 unsold returned, leaves 2.
				Assert.Contains("inventoryText \"2<", cancelled);

				client.Do("click creationRequestButton");
				client.WaitFor("filter_wt");
				client.Do("click filter_wt");
				client.Do("click itemPrefab(Clone)/selectionButton");
				client.WaitFor("title2 \"Walking Stick\"");
				client.Do("type amountInput 25");
				client.Do("click quantityPlus");
				client.Do("click createButton");
				client.WaitFor("kindText \"Request\"");
				// Two walking sticks at 25 hold 50 gold: 1027 less 50 is 977.
				client.WaitFor("textGold \"977\"");
				Assert.True(client.Quit());
			}

			// A walking stick given while the player is away waits in the slot.
			using (var giver = Raw.Device(server, "trade-post-giver"))
			{
				giver.Cheat("give(walkingstick,1)");
				// 1000 plus 22, the request's 25 less the tax.
				Assert.Equal(1022, Raw.Long(giver.Send("command", "TradeFulfill", "itemUid", "walkingstick", "itemQuality", 0, "useGems", false, "cost", 22, "usedItemQuality", 0), "GoldChangeEvent", "gold"));
			}
			using var again = new Client(server, "trade-post");
			again.SignIn();
			OpenTradeHouse(again);
			again.Do("click myStuffButton");
			// One of the two walking sticks asked for has been given while the player was away.
			again.WaitFor("requestQuantity \"1\"");
			again.Do("click tradingSlotPrefab(Clone)/button 1");
			again.WaitFor("inventoryText \"3<");
			again.Do("click cancelButton");
			again.Do("click positiveButton");
			again.WaitFor("textGold \"1,002\"");   // the 25 of the one still asked back

			// The next slot costs 40 gems, and the player still has only the starting 30.
			again.Do("click tradingSlotPrefab(Clone)/button 2");
			again.WaitFor("Another trade slot");
			again.Do("click BuyWithGemsButton");
			Assert.Contains("textGems \"30\"", again.WaitFor("Not enough gems"));
			again.Do("click AlertPopupPrefab(Clone)/exitButton");
			again.Do("click AlertPopupPrefab(Clone)/exitButton");   // and the slot's offer under it

			// With gems, both locked slots unlock while the trade house stays open: three slots, no fault.
			again.Cheat("give(gems,110)");
			foreach (var (slot, gems) in new[] { (2, "100"), (3, "0") })
			{
				again.Do("click tradingSlotPrefab(Clone)/button " + slot);
				again.WaitFor("Another trade slot");
				again.Do("click BuyWithGemsButton");
				again.Do("click gemsConfirm/confirmButton");
				again.WaitFor("textGems \"" + gems + "\"");
			}
			// Splitting on the name gives one piece more than its count, so subtracting one counts
			// the slots on screen.
			Assert.Equal(3, again.Screen().Split("tradingSlotPrefab(Clone)").Length - 1);
			Assert.DoesNotContain("Exception", again.Log);
			Assert.True(again.Quit());
		}

		// The rules the jobs rest on, straight against the server stand-in.

		[Fact]
		public void AnOfferSellsAtItsPriceOrLessToOthersOnlyAndBringsItsPriceLessTheTax()
		{
			using var server = new Server();
			using var first = Raw.Device(server, "trade-rules-first");
			using var second = Raw.Device(server, "trade-rules-second");
			using var buyer = Raw.Device(server, "trade-rules-buyer");
			first.Cheat("give(knife,2)");
			second.Cheat("give(knife,1)", "give(ironcap,1)");
			first.Post("TradeCreateOffer", 0, "knife", 2, 0, 30, 0);
			second.Post("TradeCreateOffer", 0, "knife", 1, 0, 25, 0);
			var item = buyer.Send("command", "GetTradeItem", "itemUid", "knife", "itemQuality", 0, "tradeType", "offer");
			// The price shown is the cheapest offer, 25, while count adds up both offers: 2 plus
			// 1.
			Assert.Equal(25, Raw.Long(item, "GetTradeItemEvent", "item", "gold"));
			Assert.Equal(3, Raw.Long(item, "GetTradeItemEvent", "item", "count"));

			// A player can't buy their own offer, even at its price.
			Assert.True(Raw.Event(second.Buy("knife", false, 25), "TradeAlreadyGoneEvent").Value.GetProperty("isMyTrade").GetBoolean());
			// 20 is below every knife offer.
			Assert.False(Raw.Event(buyer.Buy("knife", false, 20), "TradeAlreadyGoneEvent").Value.GetProperty("isMyTrade").GetBoolean());
			// No knife is offered for gems.
			Assert.False(Raw.Event(buyer.Buy("knife", true, 30), "TradeAlreadyGoneEvent").Value.GetProperty("isMyTrade").GetBoolean());
			var bought = buyer.Buy("knife", false, 30);   // the cheapest, 25
			// 1000 less 25: the cost sent is the most the buyer will pay, and the cheapest offer's
			// price is charged.
			Assert.Equal(975, Raw.Long(bought, "GoldChangeEvent", "gold"));
			Assert.Equal(1, Raw.Long(bought, "InventoryChangeEvent", "q"));
			item = buyer.Send("command", "GetTradeItem", "itemUid", "knife", "itemQuality", 0, "tradeType", "offer");
			// With the 25 sold, the first player's 30 is now the cheapest.
			Assert.Equal(30, Raw.Long(item, "GetTradeItemEvent", "item", "gold"));

			// Sold out: collecting frees the slot.
			var collected = second.Send("command", "TradeProcess", "trade", 0);
			// 1000 plus 25 less tax: 22.5, kept as 22.
			Assert.Equal(1022, Raw.Long(collected, "GoldChangeEvent", "gold"));
			Assert.Equal(0, Raw.Long(collected, "UpdateTradeEvent", "creation"));

			// Gems: from level 10 only. And no room left, nothing.
			second.Post("TradeCreateOffer", 0, "ironcap", 1, 0, 0, 5);
			var refused = buyer.Buy("ironcap", true, 5);
			Assert.Null(Raw.Event(refused, "InventoryChangeEvent"));
			// Below level 10 the buy changes nothing, and the buyer keeps the 30 gems.
			Assert.Equal(30, Raw.Long(refused, "GemsChangeEvent", "gems"));
			buyer.Cheat("give(xp,20000)");   // level 10
			Assert.Equal(1, Raw.Long(buyer.Buy("ironcap", true, 5), "InventoryChangeEvent", "q"));
			buyer.Cheat("give(walkingstick,27)");   // 29 of the 30 places taken
			// The knife takes the last place, which makes two knives held.
			Assert.Equal(2, Raw.Long(buyer.Buy("knife", false, 30), "InventoryChangeEvent", "q"));
			// With all 30 places taken, no third knife is added.
			Assert.Null(Raw.Event(buyer.Buy("knife", false, 30), "InventoryChangeEvent"));
		}

		[Fact]
		public void ARequestHoldsItsPriceTakesWhatIsGivenAndGivesBackWhatIsLeft()
		{
			using var server = new Server();
			using var asker = Raw.Device(server, "trade-rules-asker");
			using var giver = Raw.Device(server, "trade-rules-giver");
			var posted = asker.Post("TradeCreateRequest", 0, "knife", 2, 0, 25, 0);
			// The request holds 25 for each of the 2 knives as it is posted: 1000 less 50.
			Assert.Equal(950, Raw.Long(posted, "GoldChangeEvent", "gold"));
			// 25 less the tax is 22, kept whole.
			Assert.Equal(22, Raw.Long(posted, "UpdateTradeEvent", "data", "gold"));   // what the giver gets
			Assert.Equal(25, Raw.Long(posted, "UpdateTradeEvent", "data", "oGold"));

			giver.Cheat("give(knife,1)");
			// The asker can't fill their own request.
			Assert.True(Raw.Event(asker.Fill("knife", 22, 0), "TradeAlreadyGoneEvent").Value.GetProperty("isMyTrade").GetBoolean());
			// 23 asks more than the 22 the request pays.
			Assert.False(Raw.Event(giver.Fill("knife", 23, 0), "TradeAlreadyGoneEvent").Value.GetProperty("isMyTrade").GetBoolean());
			Assert.Null(Raw.Event(giver.Fill("knife", 22, 1), "GoldChangeEvent"));   // no good knife held
			Assert.Equal(1022, Raw.Long(giver.Fill("knife", 22, 0), "GoldChangeEvent", "gold"));

			var collected = asker.Send("command", "TradeProcess", "trade", 0);
			// The asker gets the one knife given, and one is still asked for.
			Assert.Equal(1, Raw.Long(collected, "InventoryChangeEvent", "q"));
			Assert.Equal(1, Raw.Long(collected, "UpdateTradeEvent", "data", "quantity"));
			var cancelled = asker.Send("command", "TradeCancel", "trade", 0);
			// 950 plus the 25 held for the knife still asked for.
			Assert.Equal(975, Raw.Long(cancelled, "GoldChangeEvent", "gold"));
			Assert.Equal(0, Raw.Long(cancelled, "UpdateTradeEvent", "cooldown"));   // a request never cools down

			// An offer cancelled unsold within five minutes of its posting: the slot cools down for a minute.
			asker.Post("TradeCreateOffer", 0, "knife", 1, 0, 40, 0);
			cancelled = asker.Send("command", "TradeCancel", "trade", 0);
			Assert.Equal(1, Raw.Long(cancelled, "InventoryChangeEvent", "q"));
			Assert.Equal(60, Raw.Long(cancelled, "UpdateTradeEvent", "cooldown"));
			// The range allows for seconds passing between the cancel and reading the reply.
			Assert.InRange(Raw.Long(cancelled, "UpdateTradeEvent", "cooldownCompletedIn"), 58, 60);
			// Posting into the cooling slot is refused, and the slot stays empty.
			Assert.Equal(0, Raw.Long(asker.Post("TradeCreateOffer", 0, "knife", 1, 0, 40, 0), "UpdateTradeEvent", "creation"));
		}

		[Fact]
		public void ATradeIsRefusedWhereTheFormsWouldNotSendItAndSlotsUnlockForTheirPrice()
		{
			using var server = new Server();
			using var raw = Raw.Device(server, "trade-rules-create");
			raw.Cheat("give(knife,12)", "give(crowfeather,1)");
			// Every row is refused: gold and inventory stay untouched and slot 0 stays empty, so
			// the rows can run one after another on the same player.
			foreach (var (command, slot, uid, quantity, quality, gold, gems) in new[]
			{
				("TradeCreateOffer", 1, "knife", 1, 0, 30, 0),           // a locked slot
				("TradeCreateOffer", 0, "knife", 11, 0, 30, 0),          // above tradeMaxQuantity (10)
				("TradeCreateOffer", 0, "knife", 1, 1, 30, 0),           // no good knife held
				("TradeCreateOffer", 0, "knife", 1, 0, 30, 5),           // two currencies
				("TradeCreateOffer", 0, "knife", 1, 0, 0, 0),            // no price
				("TradeCreateOffer", 0, "knife", 1, 0, 1, 0),            // below 2 gold
				("TradeCreateOffer", 0, "knife", 1, 0, 0, 1001),         // above tradeMaxGems
				("TradeCreateRequest", 0, "ironcap", 1, 0, 30, 0),       // level 2, above the player's
				("TradeCreateRequest", 0, "crowfeather", 1, 1, 30, 0),   // special items come as they are
				("TradeCreateRequest", 0, "knife", 26, 0, 2, 0),         // above 25
				("TradeCreateRequest", 0, "knife", 2, 0, 501, 0),        // 1002 gold of the 1000 held
			})
			{
				var reply = raw.Post(command, slot, uid, quantity, quality, gold, gems);
				// A refused trade sends no gold or inventory change, and creation 0 shows the slot
				// still empty.
				Assert.Null(Raw.Event(reply, "GoldChangeEvent"));
				Assert.Null(Raw.Event(reply, "InventoryChangeEvent"));
				Assert.Equal(0, Raw.Long(reply, "UpdateTradeEvent", "creation"));
			}
			// Ten knives, at the limit of 10, fill slot 0.
			raw.Post("TradeCreateOffer", 0, "knife", 10, 0, 30, 0);
			// The slot is taken, and the reply shows the ten already posted there.
			var busy = raw.Post("TradeCreateOffer", 0, "knife", 1, 0, 30, 0);
			Assert.Null(Raw.Event(busy, "InventoryChangeEvent"));
			Assert.Equal(10, Raw.Long(busy, "UpdateTradeEvent", "data", "quantity"));

			var unlock = raw.Send("command", "UnlockNextSlot", "useGems", false, "gemsPrediction", 0, "kind", "trades");   // gold from level 7
			Assert.Null(Raw.Event(unlock, "UnlockNextSlotEvent"));
			// The 30 gems held fall short of the 40 asked.
			Assert.Null(Raw.Event(raw.Send("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", 40, "kind", "trades"), "UnlockNextSlotEvent"));
			raw.Cheat("give(gems,10)");
			unlock = raw.Send("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", 40, "kind", "trades");
			// The 40 gems now held pay for the slot at index 1, leaving 0.
			Assert.Equal(1, Raw.Long(unlock, "UnlockNextSlotEvent", "index"));
			Assert.Equal(0, Raw.Long(unlock, "GemsChangeEvent", "gems"));
			// 12 knives, less the 10 posted, less this one, leaves 1.
			Assert.Equal(1, Raw.Long(raw.Post("TradeCreateOffer", 1, "knife", 1, 0, 30, 0), "InventoryChangeEvent", "q"));
		}

		/// <summary>Opens the trade house from the navigation.</summary>
		static void OpenTradeHouse(Client client)
		{
			// Waits for the navigation button before clicking and for myStuffButton before
			// returning, so callers start on the open trade house.
			client.WaitFor("tradeHouse [button]");
			client.Do("click tradeHouse");
			client.WaitFor("myStuffButton");
		}

	}

	/// <summary>The trade commands, as the trade house's screens send them.</summary>
	static class TradeCommands
	{
		/// <summary>
		/// The command name picks the create command, and the slot is an index from 0. A price is
		/// set in gold or in gems, the other left 0, as the server refuses both.
		/// </summary>
		public static JsonElement Post(this Raw raw, string command, int slot, string uid, int quantity, int quality, int gold, int gems)
		{
			return raw.Send("command", command, "trade", slot, "itemQuantity", quantity, "itemUid", uid, "itemQuality", quality, "gold", gold, "gems", gems);
		}

		public static JsonElement Buy(this Raw raw, string uid, bool useGems, int cost)
		{
			// Always buys quality 0; cost is the most the buyer will pay, not the price charged.
			return raw.Send("command", "TradePurchase", "itemUid", uid, "itemQuality", 0, "useGems", useGems, "cost", cost);
		}

		public static JsonElement Fill(this Raw raw, string uid, int cost, int usedQuality)
		{
			// Always fills for gold and for quality 0; usedQuality is the quality of the item the
			// giver hands over, which they must hold.
			return raw.Send("command", "TradeFulfill", "itemUid", uid, "itemQuality", 0, "useGems", false, "cost", cost, "usedItemQuality", usedQuality);
		}
	}
}
