using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	public class ChestsTests : IClassFixture<Server>
	{
		readonly Server _server;
		public ChestsTests(Server server) { _server = server; }

		static JsonElement Items()
		{
			return JsonDocument.Parse(File.ReadAllText(Path.Combine(Repo.Data, "src", "staticdata", "items.json"))).RootElement;
		}

		/// <summary>A new player who skipped the tutorials and took a level-5 player's xp: the roulette opens at level 5.</summary>
		static Client LevelFivePlayer(Server server, string deviceId)
		{
			var client = new Client(server, deviceId);
			client.SignIn();
			client.SkipTutorials();
			client.Cheat("give(xp,2000)");
			client.WaitFor("fameLevel \"5\"");
			return client;
		}

		/// <summary>The wheel's slots as shown: (image, quantity text) each.</summary>
		static (string image, string quantity)[] Wheel(string screen)
		{
			return Regex.Matches(screen, @"reward(?:Item|Other)Image \[image (\w+)\]\s*\n\s*rewardQuantity ""([^""]*)""")
				.Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToArray();
		}

		/// <summary>The last prize the server drew, as the wheel shows it: its picture and its quantity text (none for 1).</summary>
		(string image, string quantity) LastPrize()
		{
			var m = Regex.Matches(_server.Log, @"roulette slot \d+: (\w+) (\w*) x(\d+) q\d+").Last();
			long quantity = long.Parse(m.Groups[3].Value);
			string image = m.Groups[1].Value switch { "gold" => "icon_coin", "gems" => "icon_gem", "spin" => "icon_free_spin", _ => m.Groups[2].Value };
			return (image, quantity > 1 ? "x" + Bellanor.Utils.abreviateNumber(quantity, 1) : "");
		}

		/// <summary>Spins with the roll button, confirming the gems when no free spin is left: the prize drawn must be
		/// one the wheel showed. Gives the screen once the wheel is ready again.</summary>
		string Spin(Client client)
		{
			var screen = client.WaitFor("rollButton [button]");
			var wheel = Wheel(screen);
			Assert.Equal(12, wheel.Length);
			client.Do("click rollButton");
			if (screen.Contains("freeSpinsText \"x0\"")) client.Do("click confirmButton");
			client.WaitFor("skipButton [button]", 40);
			Assert.Contains(LastPrize(), wheel);
			client.Do("click skipButton");
			client.Do("click skipButton");
			return client.WaitFor("rollButton [button]");
		}

		[Fact]
		public void AChestOpensForItsGemsOrWithItsKeyAndAPlayerShortOfGemsIsToldSo()
		{
			using var client = new Client(_server, "chests-open");
			client.SignIn();
			client.SkipTutorials();
			client.Do("click inventoryButton");
			client.WaitFor("InventoryItemCardControl_Inventory_chest_wood");
			client.Do("click InventoryItemCardControl_Inventory_chest_wood/selectionButton");
			client.WaitFor("chestOpenText \"OPEN     (WOODEN     CHEST)\"");
			client.Do("click gemsButton");   // 30 gems: the wooden chest asks 50
			client.WaitFor("title \"Not enough gems\"");
			client.Do("click AlertPopupPrefab(Clone)/exitButton");
			Assert.DoesNotContain("\"command\":\"OpenChest\"", client.Log);

			client.Cheat("give(gems,100)", "give(chest_iron,1)", "give(key_chest_iron,1)", "give(key_chest_gold,1)");
			client.WaitFor("textGems \"130\"");
			client.Do("click gemsButton");
			client.Do("click confirmButton");
			var screen = client.WaitFor("gemsButtonOpenAnotherText \"Open another\"");
			client.WaitFor("textGems \"80\"");
			Assert.Contains("chestQuantityText \"x0\"", screen);
			Assert.True(Regex.IsMatch(screen, "itemContentText \"(You got \\d+ x|New recipe: )"), screen);   // items, or a rare item's recipe

			// The iron chest: its key opens it, and the gems stay; its content starts at its level floor.
			client.Do("click chestTier2");
			client.WaitFor("chestOpenText \"OPEN     (IRON     CHEST)\"");
			client.Do("click keyButton");
			screen = client.WaitFor("gemsButtonOpenAnotherText \"Open another\"");
			Assert.Contains("textGems \"80\"", screen);
			Assert.DoesNotContain("keyButton", screen);
			var loot = Regex.Match(_server.Log, @"opened chest_iron \(key\): \{""u"":""(\w+)"",""c"":(\d+),""q"":\d+,""r"":(\w+)");
			Assert.True(loot.Success, _server.Log);
			Assert.Contains(loot.Groups[3].Value == "true" ? "itemContentText \"New recipe: " : "itemContentText \"You got " + loot.Groups[2].Value + " x", screen);
			Assert.True(Items().GetProperty(loot.Groups[1].Value).GetProperty("level").GetInt32() >= 3);

			// A key without its chest opens nothing.
			client.Do("click chestPrefab(Clone)/exitButton");
			client.WaitFor("ViewWorkshop(Clone)");
			client.Do("click inventoryButton");
			client.WaitFor("InventoryItemCardControl_Inventory_key_chest_gold");
			client.Do("click InventoryItemCardControl_Inventory_key_chest_gold/selectionButton");
			client.WaitFor("\"You have no chest for this key\"");
			Assert.Equal(2, Regex.Matches(client.Log, "\"command\":\"OpenChest\"").Count);
			Assert.True(client.Quit());
		}

		[Fact]
		public void TheRouletteSpinsFreeFromTheShopkeepersBubbleThenForGemsWithItsStreakAndAPlayerShortOfGemsIsToldSo()
		{
			using var client = LevelFivePlayer(_server, "roulette-spin");
			client.Do("click baseShopKeeper");   // the free spin's bubble
			var screen = client.WaitFor("freeSpinsText \"x1\"");
			// The five streak slots: the next step to reach in slot 2 (under the arrow), the steps reached before it.
			Assert.Equal(new[] { "", "", "3", "5", "7" }, Regex.Matches(screen, "streakRequirement \"(\\d*)\"").Select(m => m.Groups[1].Value));
			while (!Spin(client).Contains("freeSpinsText \"x0\"")) { }   // spins won spin again
			client.WaitFor("nextSpinText \"23h 5");

			// Without free spins the shopkeeper shows his details, whose roulette button spins for gems.
			client.Do("click roulettePrefab(Clone)/exitButton");
			client.WaitFor("ViewWorkshop(Clone)");
			client.Do("click baseShopKeeper");
			client.WaitFor("rouletteButton");
			client.Do("click rouletteButton");
			var before = long.Parse(Regex.Match(client.WaitFor("rollButtonGems"), "textGems \"(\\d+)\"").Groups[1].Value);
			screen = Spin(client);
			var prize = Regex.Matches(_server.Log, @"roulette slot \d+: (\w+) \w* x(\d+)").Last();
			long price = JsonDocument.Parse(File.ReadAllText(Path.Combine(Repo.Data, "src", "staticdata", "rouletteLevels.json"))).RootElement[4].GetProperty("priceSpin").GetInt64();
			client.WaitFor("textGems \"" + (before - price + (prize.Groups[1].Value == "gems" ? long.Parse(prize.Groups[2].Value) : 0)) + "\"");

			// Three spins in a row reach the first streak step (rouletteStreaks: one more spin on the spin prizes).
			while (int.Parse(Regex.Match(screen, "streakText \"(\\d+)\"").Groups[1].Value) < 3) screen = Spin(client);
			Assert.Contains(("icon_free_spin", "x3"), Wheel(screen));
			screen = Spin(client);
			while (!screen.Contains("freeSpinsText \"x0\"")) screen = Spin(client);   // spins won are spun first

			client.Cheat("give(gems,-1000)");
			client.WaitFor("textGems \"0\"");
			int spins = Regex.Matches(client.Log, "\"command\":\"SpinRoulette\"").Count;
			client.Do("click rollButton");
			client.WaitFor("title \"Not enough gems\"");
			Assert.Equal(spins, Regex.Matches(client.Log, "\"command\":\"SpinRoulette\"").Count);
			Assert.True(client.Quit());
		}
	}
}
