using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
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
			using var seller = new Raw(server, "trade-browse-seller");
			seller.Cheat("give(knife,2)", "give(ironcap,1)", "give(gems,200)");
			seller.Send("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", 40, "kind", "trades");
			seller.Send("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", 100, "kind", "trades");
			seller.Post("TradeCreateOffer", 0, "knife", 2, 0, 30, 0);
			seller.Post("TradeCreateOffer", 1, "ironcap", 1, 0, 0, 5);
			seller.Post("TradeCreateRequest", 2, "walkingstick", 3, 0, 25, 0);

			using var client = new Client(server, "trade-browse");
			client.SignIn();
			client.SkipTutorials();
			OpenTradeHouse(client);
			var offers = client.WaitFor("itemPrice \"30\"");
			Assert.Contains("itemPrice \"5\"", offers);   // the iron cap for gems
			Assert.Contains("itemQuantity \"x2\"", offers);
			client.Do("click filter_wd");
			Gone(client, "itemPrice \"5\"");
			client.Do("click itemPrefab(Clone)/selectionButton");
			var detail = Block(client.WaitFor("buyConfirmationPrefab"), "buyConfirmationPrefab");
			Assert.Contains("itemName \" Knife\"", detail);
			Assert.Contains("tradeQuantityLeft \"x2\"", detail);
			client.Do("click buyConfirmationPrefab(Clone)/exitButton");
			client.Do("wait 1");   // the list asks the market again: one command at a time

			// The requests of the same filter: none is a dagger; all of them: the walking sticks, which this player
			// can't fill holding none.
			client.Do("click requestButton");
			Gone(client, "itemPrefab(Clone)");
			client.Do("click filter_all");
			var requests = Block(client.WaitFor("itemPrice \"22\""), "itemPrefab(Clone)");
			Assert.Contains("selectionButton [button, disabled]", requests);
			Assert.Contains("itemQuantity \"x3\"", requests);
			Assert.Contains("inventoryQuantity \"0\"", requests);
			Assert.True(client.Quit());
		}

		[Fact]
		public void APlayerBuysAnotherPlayersOfferAndFillsTheirRequestUntilTheOfferIsGone()
		{
			using var server = new Server();
			using var other = new Raw(server, "trade-buy-other");
			other.Cheat("give(knife,2)", "give(gems,100)");
			other.Send("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", 40, "kind", "trades");
			other.Post("TradeCreateOffer", 0, "knife", 2, 0, 30, 0);
			other.Post("TradeCreateRequest", 1, "walkingstick", 2, 0, 25, 0);   // 950 gold left

			using var client = new Client(server, "trade-buy");
			client.SignIn();
			client.SkipTutorials();
			Cheat(client, "give(walkingstick,1)");
			OpenTradeHouse(client);
			client.WaitFor("itemPrice \"30\"");
			client.Do("click itemPrefab(Clone)/selectionButton");
			client.WaitFor("itemName \" Knife\"");
			client.Do("click goldButton");
			client.WaitFor("textGold \"970\"");
			client.WaitFor("tradeQuantityLeft \"x1\"");

			// The other takes the last knife off the market (and collects the 27 gold of the one sold): it's gone.
			var cancel = other.Send("command", "TradeCancel", "trade", 0);
			Assert.Equal(977, Raw.Long(cancel, "GoldChangeEvent", "gold"));
			Assert.Equal(1, Raw.Long(cancel, "InventoryChangeEvent", "q"));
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
			client.WaitFor("textGold \"992\"");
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
				Cheat(client, "give(knife,3)");
				OpenTradeHouse(client);
				client.Do("click myStuffButton");
				client.Do("click creationOfferButton");
				client.WaitFor("InventoryItemCardControl_TradeOffer_knife");
				client.Do("click InventoryItemCardControl_TradeOffer_knife/selectionButton");
				client.WaitFor("title2 \"Knife\"");
				client.Do("type amountInput");   // left empty: the lowest price, 2 gold
				Assert.Contains("amount \"2\"", client.Screen());
				client.Do("type amountInput 30");
				client.Do("click quantityPlus");
				client.Do("click createButton");
				var posted = client.WaitFor("kindText \"Offer\"");
				Assert.Contains("quantityText \"x2\"", posted);
				Assert.Contains("inStock \"1\"", posted);

				using (var buyer = new Raw(server, "trade-post-buyer"))
					Assert.Equal(970, Raw.Long(buyer.Send("command", "TradePurchase", "itemUid", "knife", "itemQuality", 0, "useGems", false, "cost", 30), "GoldChangeEvent", "gold"));
				client.WaitFor("offerQuantity \"x27\"");
				client.Do("click tradingSlotPrefab(Clone)/button 1");
				client.WaitFor("textGold \"1,027\"");
				client.Do("click cancelButton");
				client.Do("click positiveButton");
				var cancelled = client.WaitFor("creationOfferButton");   // something sold: no cooldown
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
				client.WaitFor("textGold \"977\"");
				Assert.True(client.Quit());
			}

			// A walking stick given while the player is away waits in the slot.
			using (var giver = new Raw(server, "trade-post-giver"))
			{
				giver.Cheat("give(walkingstick,1)");
				Assert.Equal(1022, Raw.Long(giver.Send("command", "TradeFulfill", "itemUid", "walkingstick", "itemQuality", 0, "useGems", false, "cost", 22, "usedItemQuality", 0), "GoldChangeEvent", "gold"));
			}
			using var again = new Client(server, "trade-post");
			again.SignIn();
			OpenTradeHouse(again);
			again.Do("click myStuffButton");
			again.WaitFor("requestQuantity \"1\"");
			again.Do("click tradingSlotPrefab(Clone)/button 1");
			again.WaitFor("inventoryText \"3<");
			again.Do("click cancelButton");
			again.Do("click positiveButton");
			again.WaitFor("textGold \"1,002\"");   // the 25 of the one still asked back

			again.Do("click tradingSlotPrefab(Clone)/button 2");
			again.WaitFor("Another trade slot");
			again.Do("click BuyWithGemsButton");
			Assert.Contains("textGems \"30\"", again.WaitFor("Not enough gems"));
			Assert.True(again.Quit());
		}

		// The rules the jobs rest on, straight against the server stand-in.

		[Fact]
		public void AnOfferSellsAtItsPriceOrLessToOthersOnlyAndBringsItsPriceLessTheTax()
		{
			using var server = new Server();
			using var first = new Raw(server, "trade-rules-first");
			using var second = new Raw(server, "trade-rules-second");
			using var buyer = new Raw(server, "trade-rules-buyer");
			first.Cheat("give(knife,2)");
			second.Cheat("give(knife,1)", "give(ironcap,1)");
			first.Post("TradeCreateOffer", 0, "knife", 2, 0, 30, 0);
			second.Post("TradeCreateOffer", 0, "knife", 1, 0, 25, 0);
			var item = buyer.Send("command", "GetTradeItem", "itemUid", "knife", "itemQuality", 0, "tradeType", "offer");
			Assert.Equal(25, Raw.Long(item, "GetTradeItemEvent", "item", "gold"));
			Assert.Equal(3, Raw.Long(item, "GetTradeItemEvent", "item", "count"));

			Assert.True(Raw.Event(second.Buy("knife", false, 25), "TradeAlreadyGoneEvent").Value.GetProperty("isMyTrade").GetBoolean());
			Assert.False(Raw.Event(buyer.Buy("knife", false, 20), "TradeAlreadyGoneEvent").Value.GetProperty("isMyTrade").GetBoolean());
			Assert.False(Raw.Event(buyer.Buy("knife", true, 30), "TradeAlreadyGoneEvent").Value.GetProperty("isMyTrade").GetBoolean());
			var bought = buyer.Buy("knife", false, 30);   // the cheapest, 25
			Assert.Equal(975, Raw.Long(bought, "GoldChangeEvent", "gold"));
			Assert.Equal(1, Raw.Long(bought, "InventoryChangeEvent", "q"));
			item = buyer.Send("command", "GetTradeItem", "itemUid", "knife", "itemQuality", 0, "tradeType", "offer");
			Assert.Equal(30, Raw.Long(item, "GetTradeItemEvent", "item", "gold"));

			// Sold out: collecting frees the slot.
			var collected = second.Send("command", "TradeProcess", "trade", 0);
			Assert.Equal(1022, Raw.Long(collected, "GoldChangeEvent", "gold"));
			Assert.Equal(0, Raw.Long(collected, "UpdateTradeEvent", "creation"));

			// Gems: from level 10 only. And no room left, nothing.
			second.Post("TradeCreateOffer", 0, "ironcap", 1, 0, 0, 5);
			var refused = buyer.Buy("ironcap", true, 5);
			Assert.Null(Raw.Event(refused, "InventoryChangeEvent"));
			Assert.Equal(30, Raw.Long(refused, "GemsChangeEvent", "gems"));
			buyer.Cheat("give(xp,20000)");   // level 10
			Assert.Equal(1, Raw.Long(buyer.Buy("ironcap", true, 5), "InventoryChangeEvent", "q"));
			buyer.Cheat("give(walkingstick,27)");   // 29 of the 30 places taken
			Assert.Equal(2, Raw.Long(buyer.Buy("knife", false, 30), "InventoryChangeEvent", "q"));
			Assert.Null(Raw.Event(buyer.Buy("knife", false, 30), "InventoryChangeEvent"));
		}

		[Fact]
		public void ARequestHoldsItsPriceTakesWhatIsGivenAndGivesBackWhatIsLeft()
		{
			using var server = new Server();
			using var asker = new Raw(server, "trade-rules-asker");
			using var giver = new Raw(server, "trade-rules-giver");
			var posted = asker.Post("TradeCreateRequest", 0, "knife", 2, 0, 25, 0);
			Assert.Equal(950, Raw.Long(posted, "GoldChangeEvent", "gold"));
			Assert.Equal(22, Raw.Long(posted, "UpdateTradeEvent", "data", "gold"));   // what the giver gets
			Assert.Equal(25, Raw.Long(posted, "UpdateTradeEvent", "data", "oGold"));

			giver.Cheat("give(knife,1)");
			Assert.True(Raw.Event(asker.Fill("knife", 22, 0), "TradeAlreadyGoneEvent").Value.GetProperty("isMyTrade").GetBoolean());
			Assert.False(Raw.Event(giver.Fill("knife", 23, 0), "TradeAlreadyGoneEvent").Value.GetProperty("isMyTrade").GetBoolean());
			Assert.Null(Raw.Event(giver.Fill("knife", 22, 1), "GoldChangeEvent"));   // no good knife held
			Assert.Equal(1022, Raw.Long(giver.Fill("knife", 22, 0), "GoldChangeEvent", "gold"));

			var collected = asker.Send("command", "TradeProcess", "trade", 0);
			Assert.Equal(1, Raw.Long(collected, "InventoryChangeEvent", "q"));
			Assert.Equal(1, Raw.Long(collected, "UpdateTradeEvent", "data", "quantity"));
			var cancelled = asker.Send("command", "TradeCancel", "trade", 0);
			Assert.Equal(975, Raw.Long(cancelled, "GoldChangeEvent", "gold"));
			Assert.Equal(0, Raw.Long(cancelled, "UpdateTradeEvent", "cooldown"));   // a request never cools down

			// An offer cancelled unsold within five minutes of its posting: the slot cools down for a minute.
			asker.Post("TradeCreateOffer", 0, "knife", 1, 0, 40, 0);
			cancelled = asker.Send("command", "TradeCancel", "trade", 0);
			Assert.Equal(1, Raw.Long(cancelled, "InventoryChangeEvent", "q"));
			Assert.Equal(60, Raw.Long(cancelled, "UpdateTradeEvent", "cooldown"));
			Assert.InRange(Raw.Long(cancelled, "UpdateTradeEvent", "cooldownCompletedIn"), 58, 60);
			Assert.Equal(0, Raw.Long(asker.Post("TradeCreateOffer", 0, "knife", 1, 0, 40, 0), "UpdateTradeEvent", "creation"));
		}

		[Fact]
		public void ATradeIsRefusedWhereTheFormsWouldNotSendItAndSlotsUnlockForTheirPrice()
		{
			using var server = new Server();
			using var raw = new Raw(server, "trade-rules-create");
			raw.Cheat("give(knife,12)", "give(crowfeather,1)");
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
				Assert.Null(Raw.Event(reply, "GoldChangeEvent"));
				Assert.Null(Raw.Event(reply, "InventoryChangeEvent"));
				Assert.Equal(0, Raw.Long(reply, "UpdateTradeEvent", "creation"));
			}
			raw.Post("TradeCreateOffer", 0, "knife", 10, 0, 30, 0);
			var busy = raw.Post("TradeCreateOffer", 0, "knife", 1, 0, 30, 0);
			Assert.Null(Raw.Event(busy, "InventoryChangeEvent"));
			Assert.Equal(10, Raw.Long(busy, "UpdateTradeEvent", "data", "quantity"));

			var unlock = raw.Send("command", "UnlockNextSlot", "useGems", false, "gemsPrediction", 0, "kind", "trades");   // gold from level 7
			Assert.Null(Raw.Event(unlock, "UnlockNextSlotEvent"));
			Assert.Null(Raw.Event(raw.Send("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", 40, "kind", "trades"), "UnlockNextSlotEvent"));
			raw.Cheat("give(gems,10)");
			unlock = raw.Send("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", 40, "kind", "trades");
			Assert.Equal(1, Raw.Long(unlock, "UnlockNextSlotEvent", "index"));
			Assert.Equal(0, Raw.Long(unlock, "GemsChangeEvent", "gems"));
			Assert.Equal(1, Raw.Long(raw.Post("TradeCreateOffer", 1, "knife", 1, 0, 30, 0), "InventoryChangeEvent", "q"));
		}

		/// <summary>Types each cheat into the dev console's line, one at a time.</summary>
		static void Cheat(Client client, params string[] cheats)
		{
			client.Do("click buttonCheat");
			client.WaitFor("cheatLine");
			foreach (var cheat in cheats)
			{
				client.Do("type cheatLine " + cheat);
				client.Do("wait 1");
			}
			client.Do("click closeCheats");
		}

		/// <summary>Opens the trade house from the navigation (it opens only while no view is changing: after a sign-in, a moment later).</summary>
		static void OpenTradeHouse(Client client)
		{
			client.WaitFor("tradeHouse [button]");
			for (var deadline = DateTime.UtcNow.AddSeconds(20); ; client.Do("wait 0.5"))
			{
				client.Do("click tradeHouse");
				if (client.Screen().Contains("myStuffButton")) return;
				if (DateTime.UtcNow > deadline) throw new Xunit.Sdk.XunitException("the trade house never opened");
			}
		}

		/// <summary>Lets the game run until the screen no longer shows the text.</summary>
		static void Gone(Client client, string text)
		{
			for (var deadline = DateTime.UtcNow.AddSeconds(20); client.Screen().Contains(text); client.Do("wait 0.3"))
				if (DateTime.UtcNow > deadline) throw new Xunit.Sdk.XunitException("the screen still shows \"" + text + "\"");
		}

		/// <summary>The lines of the screen from the first one naming name, as deep as it and below.</summary>
		static string Block(string screen, string name)
		{
			var lines = screen.Split('\n');
			int start = Array.FindIndex(lines, l => l.TrimStart().StartsWith(name));
			Assert.True(start >= 0, "no " + name + " on the screen:\n" + screen);
			int indent = lines[start].Length - lines[start].TrimStart().Length;
			return string.Join("\n", lines.Skip(start).TakeWhile((l, i) => i == 0 || l.Length - l.TrimStart().Length > indent));
		}

		/// <summary>Another player, signed in on a connection of its own to the server stand-in: commands in, the events of their replies out.</summary>
		sealed class Raw : IDisposable
		{
			readonly ClientWebSocket _socket = new ClientWebSocket();

			public Raw(Server server, string deviceId)
			{
				_socket.ConnectAsync(new Uri(server.Address), CancellationToken.None).Wait();
				// websocket-sharp's server can't take a frame that comes while it opens the session (it hands it on with
				// Delegate.BeginInvoke, which .NET doesn't support): it drops the connection. So not at once.
				Thread.Sleep(300);
				Send("command", "Authorize", "authType", "device", "deviceId", deviceId, "version", "v0.0.00000");
			}

			public JsonElement Send(params object[] keyValues)
			{
				var command = new Dictionary<string, object>();
				for (int i = 0; i < keyValues.Length; i += 2) command[(string)keyValues[i]] = keyValues[i + 1];
				_socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(command), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
				while (true)   // the reply: the next frame that isn't a push
				{
					var text = new StringBuilder();
					var buffer = new byte[65536];
					WebSocketReceiveResult result;
					do
					{
						result = _socket.ReceiveAsync(buffer, new CancellationTokenSource(10000).Token).Result;
						text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
					}
					while (!result.EndOfMessage);
					var frame = JsonDocument.Parse(text.ToString()).RootElement;
					if (!frame.TryGetProperty("isLoop", out _)) return frame.GetProperty("events");
				}
			}

			public void Cheat(params string[] cheats)
			{
				foreach (var cheat in cheats) Send("command", "CheatCommand", "cheatCommand", cheat);
			}

			public JsonElement Post(string command, int slot, string uid, int quantity, int quality, int gold, int gems)
			{
				return Send("command", command, "trade", slot, "itemQuantity", quantity, "itemUid", uid, "itemQuality", quality, "gold", gold, "gems", gems);
			}

			public JsonElement Buy(string uid, bool useGems, int cost)
			{
				return Send("command", "TradePurchase", "itemUid", uid, "itemQuality", 0, "useGems", useGems, "cost", cost);
			}

			public JsonElement Fill(string uid, int cost, int usedQuality)
			{
				return Send("command", "TradeFulfill", "itemUid", uid, "itemQuality", 0, "useGems", false, "cost", cost, "usedItemQuality", usedQuality);
			}

			/// <summary>The data of the reply's last event of that name, or null.</summary>
			public static JsonElement? Event(JsonElement events, string name)
			{
				var found = events.EnumerateArray().LastOrDefault(e => e.GetProperty("event").GetString() == name);
				return found.ValueKind == JsonValueKind.Undefined ? null : found.GetProperty("data");
			}

			/// <summary>A number in the data of the reply's last event of that name, by its path of keys.</summary>
			public static long Long(JsonElement events, string name, params string[] path)
			{
				var value = Event(events, name).Value;
				foreach (var key in path) value = value.GetProperty(key);
				return value.GetInt64();
			}

			public void Dispose() { _socket.Dispose(); }
		}
	}
}
