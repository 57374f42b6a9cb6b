using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	/// <summary>Customers in the shop: selling to buyers, buying from sellers, the dialog's actions, refilling energy.</summary>
	public class CustomersTests : IClassFixture<Server>
	{
		readonly Server _server;
		public CustomersTests(Server server) { _server = server; }

		static JsonElement Data(string section)
		{
			return JsonDocument.Parse(File.ReadAllText(Path.Combine(Repo.Data, "src", "staticdata", section + ".json"))).RootElement;
		}

		// The customers a level 3 player meets, and the items they ask for at that level (levels 1 to 4, not chests or quest items).
		static readonly string[] Customers = Data("customers").EnumerateObject().Where(c => c.Value.GetProperty("level").GetInt32() <= 3).Select(c => c.Name).ToArray();
		static readonly string[] Wares = Data("items").EnumerateObject()
			.Where(i => i.Value.GetProperty("level").GetInt32() is >= 1 and <= 4 && i.Value.GetProperty("type").GetString() is not ("ch" or "si")).Select(i => i.Name).ToArray();

		/// <summary>A new player at level 3 (the dialog's options), its tutorials skipped, with the cheats given.</summary>
		static void NewPlayerAtLevel3(Client client, params string[] cheats)
		{
			client.SignIn();
			client.SkipTutorials();
			client.Cheat("give(xp,400)");
			client.WaitFor("levelUp \"LEVEL UP\"");
			client.Do("click exitButton");
			client.WaitFor("fameLevel \"3\"");
			if (cheats.Length > 0) client.Cheat(cheats);
		}

		/// <summary>Clicks the customers of the shop until one that has come to the counter opens its dialog: the screen then.</summary>
		static string NextCustomer(Client client, double seconds = 90)
		{
			for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; client.Do("wait 1"))
			{
				foreach (var name in Customers)
				{
					if (!client.Do("click " + name).StartsWith("clicked")) continue;
					client.Do("wait 0.3");   // the prices shown count up to theirs
					var screen = client.Screen();
					if (screen.Contains("heroDescriptionPrefab(Clone)"))   // met for the first time: who it is
					{
						client.Do("click heroDescriptionPrefab(Clone)/exitButton");
						screen = client.WaitFor("actionPanel");
					}
					if (screen.Contains("dialogPrefab(Clone)")) return screen;
				}
			}
			throw new Xunit.Sdk.XunitException("no customer came to the counter:\n" + client.Screen() + "\nlog:\n" + Program.Tail(client.Log));
		}

		static long Number(string screen, string name)
		{
			var m = Regex.Match(screen, name + " \"[+]?(-?[0-9,]+)");
			Assert.True(m.Success, "no " + name + " on the screen:\n" + screen);
			return long.Parse(m.Groups[1].Value, NumberStyles.AllowThousands | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
		}

		static string Gold(long gold) { return "textGold \"" + gold.ToString("#,0", CultureInfo.InvariantCulture) + "\""; }
		static string Energy(long energy) { return "energyText \"" + energy + "<"; }

		/// <summary>The server's account of the player's energy and gold after the dialog with a customer.</summary>
		string ServerSays()
		{
			var lines = _server.Log.Split('\n').Where(l => l.Contains("VisitorDialog place")).ToList();
			return lines.Count > 0 ? lines[^1] : "";
		}

		[Fact]
		public void ANewPlayerRefusesABuyerOfWhatItLacksThenBuysFromASellerAndSellsToABuyer()
		{
			using var client = new Client(_server, "customers-serve");
			NewPlayerAtLevel3(client);

			// Nothing to sell yet: the first customers ask for what the player can craft or for anything.
			var dialog = NextCustomer(client);
			Assert.Contains("buyerButtons", dialog);
			Assert.Contains("sellButton [button, disabled]", dialog);
			client.Do("click sellButton");
			client.Do("click buyerRefuseButton");
			Assert.DoesNotContain("dialogPrefab(Clone)", client.Screen());
			client.Cheat(Wares.Select(uid => "give(" + uid + ",1)").ToArray());
			client.WaitFor("inventoryText \"" + Wares.Length + "<");

			bool bought = false, sold = false;
			while (!(bought && sold))
			{
				dialog = NextCustomer(client);
				long gold = Number(dialog, "textGold"), energy = Number(dialog, "energyText"), price = Number(dialog, "goldText");
				long count = Number(dialog, "inventoryText");
				if (dialog.Contains("buyButton [button]"))
				{
					// A seller: half the price, less a tenth for a bargain.
					long bargain = Number(dialog, "bargainEnergy");
					client.Do("click bargainButton");
					client.WaitFor("Let's talk about the price.");
					client.Do("wait 0.3");   // the price counts down
					var bargained = client.Screen();
					long lower = Number(bargained, "goldText");
					Assert.Equal(price - Math.Max(1, price - (long)Math.Round(price * 0.9, MidpointRounding.AwayFromZero)), lower);
					Assert.Contains(Energy(energy + bargain), bargained);
					client.Do("click buyButton");
					var after = client.WaitFor(Gold(gold - lower));
					Assert.Contains("inventoryText \"" + (count + 1) + "<", after);
					client.Do("wait 1");
					Assert.EndsWith("energy " + (energy + bargain + 1) + ", gold " + (gold - lower) + ", the customer leaves", ServerSays());
					Assert.Contains(Energy(energy + bargain + 1), client.Screen());
					bought = true;
				}
				else if (dialog.Contains("sellButton [button]"))
				{
					// A buyer of what the player holds: a fifth more, surcharged.
					long surcharge = Number(dialog, "surchargeEnergy");
					client.Do("click surchargeButton");
					client.WaitFor("That is a bit pricey...");
					client.Do("wait 0.3");
					var surcharged = client.Screen();
					long higher = Number(surcharged, "goldText");
					Assert.Equal((long)Math.Round(price * 1.2, MidpointRounding.AwayFromZero), higher);
					Assert.Contains("surchargeButton [button, disabled]", surcharged);
					client.Do("click sellButton");
					var after = client.WaitFor(Gold(gold + higher));
					Assert.Contains("inventoryText \"" + (count - 1) + "<", after);
					client.Do("wait 1");
					Assert.EndsWith("energy " + (energy + surcharge + 1) + ", gold " + (gold + higher) + ", the customer leaves", ServerSays());
					Assert.Contains(Energy(energy + surcharge + 1), client.Screen());
					sold = true;
				}
				else client.Do("click buyerRefuseButton");   // came before the player held what it asks for
			}
			Assert.True(client.Quit());
		}

		/// <summary>Refuses the customers that come until a buyer of something the player holds: its dialog.</summary>
		static string NextBuyerOfWares(Client client)
		{
			for (var dialog = NextCustomer(client); ; dialog = NextCustomer(client))
			{
				if (dialog.Contains("sellButton [button]")) return dialog;
				client.Do(dialog.Contains("buyerButtons") ? "click buyerRefuseButton" : "click sellerRefuseButton");
			}
		}

		[Fact]
		public void EnergySpentOnASurchargeIsRefilledWithTenGemsButNotWithNine()
		{
			using var client = new Client(_server, "customers-refill");
			NewPlayerAtLevel3(client, Wares.Select(uid => "give(" + uid + ",1)").Append("give(gems,-31)").ToArray());
			var dialog = NextBuyerOfWares(client);
			Assert.Contains("textGems \"9\"", dialog);
			long energy = Number(dialog, "energyText"), surcharge = Number(dialog, "surchargeEnergy");
			client.Do("click surchargeButton");
			client.WaitFor(Energy(energy + surcharge));

			// Nine gems: the refill (ten) sends the player to the gems instead.
			client.Do("click buttonEnergy");
			client.WaitFor("title \"Refill energy\"");
			client.Do("click gemsButton");
			client.WaitFor("title \"Not enough gems\"");
			client.Do("click AlertPopupPrefab(Clone)/exitButton 2");
			client.Do("click AlertPopupPrefab(Clone)/exitButton");
			Assert.DoesNotContain("\"command\":\"RefillEnergy\"", client.Log);

			// Ten: the surcharge waiting in the dialog goes first, then the refill fills the energy up.
			client.Cheat("give(gems,1)");
			client.WaitFor("textGems \"10\"");
			client.Do("click buttonEnergy");
			client.WaitFor("title \"Refill energy\"");
			client.Do("click gemsButton");
			client.Do("click confirmButton");
			var refilled = client.WaitFor("textGems \"0\"");
			Assert.Contains(Energy(40), refilled);
			var log = client.Log;
			Assert.True(log.IndexOf("{\"d\":\"surcharge\",\"o\":20}") < log.IndexOf("\"command\":\"RefillEnergy\",\"gemsPrediction\":10"), "the surcharge goes before the refill");
			long price = Number(client.Screen(), "goldText");
			client.Do("click sellButton");
			client.WaitFor(Gold(1000 + price));
			client.Do("wait 1");
			Assert.EndsWith("energy 40, gold " + (1000 + price) + ", the customer leaves", ServerSays());
			Assert.True(client.Quit());
		}

		[Fact]
		public void ASuggestionAComplimentAndADiscountMoveTheEnergyAsTheDialogShowsAndARefusalTakesTheDiscountBack()
		{
			using var client = new Client(_server, "customers-dialog");
			NewPlayerAtLevel3(client, Wares.Select(uid => "give(" + uid + ",1)").ToArray());
			var dialog = NextBuyerOfWares(client);
			long energy = Number(dialog, "energyText");
			string item = Regex.Match(dialog, "itemName \"([^\"]*)\"").Groups[1].Value;

			long cost = Number(dialog, "suggestEnergy");
			client.Do("click suggestButton");
			client.Do("wait 0.3");
			dialog = client.Screen();
			Assert.Contains(Energy(energy += cost), dialog);
			Assert.DoesNotContain("itemName \"" + item + "\"", dialog);

			long gain = Number(dialog, "buyerComplimentEnergyGain");
			client.Do("click buyerComplimentButton");
			client.Do("wait 0.3");
			dialog = client.Screen();
			energy = dialog.Contains("Why, thank you!") ? Math.Min(40, energy + gain) : energy - 1;
			Assert.Contains(Energy(energy), dialog);
			Assert.Contains("buyerComplimentButton [button, disabled]", dialog);

			long price = Number(dialog, "goldText"), discount = Number(dialog, "discountEnergy");
			client.Do("click discountButton");
			client.Do("wait 0.3");
			dialog = client.Screen();
			Assert.Equal((long)Math.Round(price * 0.8, MidpointRounding.AwayFromZero), Number(dialog, "goldText"));
			Assert.Contains(Energy(energy = Math.Min(40, energy + discount)), dialog);
			Assert.Equal(-discount, Number(dialog, "buyerRefuseHeartEnergy"));

			client.Do("click buyerRefuseButton");
			client.WaitFor(Energy(energy - discount));
			client.Do("wait 1");
			Assert.EndsWith("energy " + (energy - discount) + ", gold 1000, the customer leaves", ServerSays());
			Assert.Contains(Energy(energy - discount), client.Screen());
			Assert.True(client.Quit());
		}
	}
}
