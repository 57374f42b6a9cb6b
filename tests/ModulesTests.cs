using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Tests
{
	/// <summary>Furniture and shop jobs: buy, place, move, store and upgrade modules, resource bins, the shop's expansion.</summary>
	public class ModulesTests : IClassFixture<Server>
	{
		readonly Server _server;
		public ModulesTests(Server server) { _server = server; }

		// A new player's shop: 1000 gold, 30 gems; counter m1, metalworking m2, iron bin m3, wardrobe m4.

		[Fact]
		public void ANewPlayerBuysAWardrobeMovesItStoresItAndPlacesItBack()
		{
			using var client = new Client(_server, "modules-buy");
			client.SignIn();
			client.SkipTutorials();
			client.Do("click modules");
			client.Do("click filter_storage");
			client.Do("click wardrobe01Card/selectionButton");
			client.Do("click goldButton");          // the detail's purchase: the new wardrobe waits on the floor
			client.Do("click grass");               // ends its selection: bought where it stands
			client.WaitFor("textGold \"800\"");
			client.WaitFor("size=-10>/40\"");        // the inventory holds 10 more
			client.Do("click wardrobe01");          // the topmost: the new one
			client.Do("drag wardrobe01 floor (24,20)");
			client.Do("click grass");               // moved there
			client.Do("click wardrobe01");
			client.Do("click storeBtn");
			client.Do("click positiveButton");
			client.WaitFor("size=-10>/30\"");        // stored: its 10 are gone
			client.Do("click modules");
			client.Do("click filter_limbo");
			client.WaitFor("descText2 \"4/10\"");
			client.Do("click wardrobe01Card/selectionButton");
			client.Do("click grass");
			client.WaitFor("size=-10>/40\"");        // on the floor again for the server: its 10 count
			var moves = client.Log.Split("\"command\":\"MoveModule\"").Skip(1).ToArray();
			Assert.Equal(2, moves.Length);
			Assert.Contains("\"x\":24,\"y\":20", moves[0]);
			Assert.DoesNotContain("at Bellanor.GameModule", client.Log);            // no exception in the module's own code
			Assert.True(client.Quit());
		}

		[Fact]
		public void APlayerUpgradesTheIronBinFinishesItWithGemsAndUpgradesTheWardrobeAtOnce()
		{
			Prepare(_server, "web_modules-upgrade", 400);   // level 3: 40 gems
			using var client = new Client(_server, "modules-upgrade");
			client.SignIn();
			client.Do("click iron01");
			client.Do("click upgradeBtn");
			client.Do("click goldButton");          // 600 gold, 15 minutes in the module upgrade slot
			client.WaitFor("textGold \"400\"");
			client.Do("click counter01");
			client.Do("click upgradeBtn");
			var detail = client.Screen();
			Assert.Contains("goldButton [button, disabled]", detail);   // 800 gold, 400 owned
			Assert.Contains("buttonText \"800\"", detail);
			client.Do("click exitButton");
			client.Do("click iron01");
			client.Do("click upgradeSlot/button");  // speed it up
			client.Do("click AlertPopupPrefab(Clone)/gemsButton");
			client.Do("click confirmButton");
			client.WaitFor("textGems \"34\"");      // 6 gems for the 15 minutes left
			client.Do("click iron01");
			client.Do("click upgradeSlot/button");  // finished: placed at its new level
			client.Do("click iron01");
			client.WaitFor("capacityTxt \"40\"");
			client.Do("click wardrobe01");
			client.Do("click upgradeBtn");
			client.Do("click gemsButton");
			client.Do("click confirmControl");      // 30 gems, at once
			client.WaitFor("textGems \"4\"");
			client.Do("click wardrobe01");
			client.WaitFor("capacityTxt \"20\"");
			Assert.True(client.Quit());
		}

		[Fact]
		public void APlayerCollectsTheIronBinOnceTheStoreHasRoomAndRefillsTheStoreWithGems()
		{
			Prepare(_server, "web_modules-bins", 400);   // level 3: refills allowed
			using var client = new Client(_server, "modules-bins");
			client.SignIn();
			client.Do("click iron01");              // the store is full (40/40): no bubble, the tap selects the bin
			client.WaitFor("disciplineTxt \"20\"");
			Assert.DoesNotContain("\"command\":\"StoreResource\"", client.Log);
			client.Do("click exitBtn");
			client.Do("click modules");
			client.Do("click filter_resource");
			client.Do("click iron01Card/selectionButton");
			client.Do("click goldButton");
			client.Do("click grass");               // a second iron bin: the store holds 80
			client.WaitFor("textGold \"900\"");
			client.Do("click iron01 1");            // the first bin's bubble: its 20 go to the store
			client.WaitFor("resourceQuantity \"60\"");
			client.Do("wait 1");
			client.Do("click iron01 1");            // empty now: the tap selects the bin, and nothing goes
			client.WaitFor("disciplineTxt \"0\"");
			Assert.Single(System.Text.RegularExpressions.Regex.Matches(client.Log, "\"command\":\"StoreResource\""));
			client.Do("click exitBtn");
			client.Do("click iron01");              // the new bin: empty, so the tap selects it
			client.Do("click refillBtn");
			client.Do("click confirmButton");       // 20 iron for 2 gems
			client.WaitFor("resourceQuantity \"80\"");
			client.WaitFor("textGems \"38\"");
			Assert.True(client.Quit());
		}

		[Fact]
		public void ANewPlayerExpandsTheShopWithGoldButNotWithTooFewGems()
		{
			using var client = new Client(_server, "modules-shop");
			client.SignIn();
			client.SkipTutorials();
			client.Do("click modules");
			client.Do("click addModuleButton");
			client.WaitFor("nextVisitor \"+1\"");
			client.Do("click goldButton");          // 1,000 gold: level 2, a fourth customer place
			client.WaitFor("textGold \"0\"");
			client.Do("click modules");
			client.WaitFor("descText2 \"4/14\"");
			client.Do("click addModuleButton");
			client.Do("click gemsButton");          // 120 gems, 30 owned
			client.WaitFor("Not enough gems");
			Assert.Single(client.Log.Split("\"command\":\"UpgradeShop\"").Skip(1));
			Assert.True(client.Quit());
		}

		[Fact]
		public void BuyingAModuleIsRefusedBeyondItsMaximumOrWithoutThePriceAndCostsDoubleGemsBelowItsLevel()
		{
			using var wire = Raw.Device(_server, "modules-rules-buy");
			var reply = wire.Send("command", "InstallModule", "module", "counter", "x", 10, "y", 20, "o", 0, "useGems", false, "gemsPrediction", 0);
			Assert.Null(Raw.Event(reply, "InstallModuleEvent"));                   // one counter at most
			reply = wire.Send("command", "InstallModule", "module", "fusiontable", "x", 10, "y", 20, "o", 0, "useGems", false, "gemsPrediction", 0);
			Assert.Null(Raw.Event(reply, "InstallModuleEvent"));                   // 3,000 gold
			Assert.Equal(1000, Raw.Long(reply, "GoldChangeEvent", "gold"));
			reply = wire.Send("command", "InstallModule", "module", "textileworking", "x", 10, "y", 20, "o", 1, "useGems", true, "gemsPrediction", 30);
			Assert.Equal(0, Raw.Long(reply, "GemsChangeEvent", "gems"));            // 15 gems twice: level 1 of 2
			Assert.Equal(1, Raw.Event(reply, "InstallModuleEvent").Value.GetProperty("module").GetProperty("o").GetInt64());
			Assert.Equal(10, Raw.Long(reply, "UpdateModifierEvent", "textileworking_capacity"));
			reply = wire.Send("command", "InstallModule", "module", "iron", "x", 12, "y", 20, "o", 0, "useGems", false, "gemsPrediction", 0);
			var resource = Raw.Event(reply, "InstallModuleEvent").Value.GetProperty("resource");
			Assert.Equal(2, resource.GetProperty("bins").GetArrayLength());          // an empty bin more
			Assert.Equal(80, Raw.Long(reply, "UpdateModifierEvent", "iron_storage"));
			Assert.Equal(900, Raw.Long(reply, "GoldChangeEvent", "gold"));
		}

		[Fact]
		public void TheModuleUpgradeSlotTakesOneFinishedUpgradeAtATime()
		{
			using var wire = Raw.Device(_server, "modules-rules-upgrade");
			wire.Send("command", "CheatCommand", "cheatCommand", "give(xp,400)");   // level 3, 40 gems
			wire.Send("command", "CheatCommand", "cheatCommand", "give(gold,1000)");
			var reply = wire.Send("command", "CraftUpgradeModule", "moduleId", "m1");
			Assert.Equal(900, Raw.Long(reply, "SlotCraftEvent", "secondsCompletedIn"));   // the counter: 800 gold, 15 minutes
			Assert.Equal(1200, Raw.Long(reply, "GoldChangeEvent", "gold"));
			reply = wire.Send("command", "CraftUpgradeModule", "moduleId", "m3");
			Assert.Null(Raw.Event(reply, "SlotCraftEvent"));                         // the slot is busy
			Assert.Equal("m1", Raw.Event(reply, "SlotUpdateEvent").Value.GetProperty("uid").GetString());
			reply = wire.Send("command", "UpgradeModule", "x", 27, "y", 18, "o", 0);
			Assert.Equal(1, Raw.Event(reply, "MoveModuleEvent").Value.GetProperty("module").GetProperty("level").GetInt64());   // not finished
			reply = wire.Send("command", "CancelSlotCraft", "slot", "module");
			Assert.Equal(2000, Raw.Long(reply, "GoldChangeEvent", "gold"));          // the gold back
			reply = wire.Send("command", "CraftUpgradeModule", "moduleId", "m3");
			reply = wire.Send("command", "FinishSlotCraft", "slot", "module", "gemsPrediction", 6);
			Assert.Equal(34, Raw.Long(reply, "GemsChangeEvent", "gems"));            // ceil(1 + 840 s x 0.005367)
			reply = wire.Send("command", "UpgradeModule", "x", 30, "y", 33, "o", 1);
			var module = Raw.Event(reply, "MoveModuleEvent").Value.GetProperty("module");
			Assert.Equal(2, module.GetProperty("level").GetInt64());
			Assert.Equal(30, module.GetProperty("x").GetInt64());
			Assert.Equal(40, Raw.Long(reply, "UpdateModifierEvent", "iron_capacity"));
			reply = wire.Send("command", "InstantUpgradeModule", "moduleId", "m4", "x", 33, "y", 15, "o", 0, "gemsPrediction", 30);
			Assert.Equal(2, Raw.Event(reply, "MoveModuleEvent").Value.GetProperty("module").GetProperty("level").GetInt64());
			Assert.Equal(4, Raw.Long(reply, "GemsChangeEvent", "gems"));
			reply = wire.Send("command", "InstantUpgradeModule", "moduleId", "m1", "x", 27, "y", 18, "o", 0, "gemsPrediction", 30);
			Assert.Equal(1, Raw.Event(reply, "MoveModuleEvent").Value.GetProperty("module").GetProperty("level").GetInt64());   // 30 gems, 4 owned
			Assert.Equal(4, Raw.Long(reply, "GemsChangeEvent", "gems"));
		}

		[Fact]
		public void StoringRefillingAndExpandingAreBoundByTheStoreTheGemsAndTheLastLevel()
		{
			using var wire = Raw.Device(_server, "modules-rules-store");
			var reply = wire.Send("command", "StoreResource", "resource", "iron", "moduleId", "m3", "amount", 20);
			Assert.Equal(40, Raw.Long(reply, "ResourceChangeEvent", "stored"));      // the store is full
			Assert.Null(Raw.Event(reply, "UpdateResourcesEvent"));
			reply = wire.Send("command", "RefillResource", "resource", "iron", "amount", 10, "gemsPrediction", 2);
			Assert.Equal(30, Raw.Long(reply, "GemsChangeEvent", "gems"));            // no room: nothing bought
			wire.Send("command", "InstallModule", "module", "iron", "x", 12, "y", 20, "o", 0, "useGems", false, "gemsPrediction", 0);
			reply = wire.Send("command", "StoreResource", "resource", "iron", "amount", 50);
			Assert.Equal(60, Raw.Long(reply, "ResourceChangeEvent", "stored"));      // every bin: the first held 20
			Assert.Equal(0, Raw.Event(reply, "UpdateResourcesEvent").Value.GetProperty("m3").GetProperty("quantity").GetInt64());
			reply = wire.Send("command", "RefillResource", "resource", "iron", "amount", 20, "gemsPrediction", 2);
			Assert.Equal(80, Raw.Long(reply, "ResourceChangeEvent", "stored"));
			Assert.Equal(28, Raw.Long(reply, "GemsChangeEvent", "gems"));            // ceil(1 + 10 x 0.055556)

			reply = wire.Send("command", "UpgradeShop", "useGems", true, "gemsPrediction", 50);
			Assert.Null(Raw.Event(reply, "UpgradeShopEvent"));                       // 50 gems, 28 owned
			wire.Send("command", "CheatCommand", "cheatCommand", "give(gold,40000)");
			var unlocked = new List<long>();
			for (int level = 1; level <= 4; level++)
			{
				reply = wire.Send("command", "UpgradeShop", "useGems", false, "gemsPrediction", 0);
				var upgrade = Raw.Event(reply, "UpgradeShopEvent").Value;
				Assert.Equal(level, upgrade.GetProperty("level").GetInt64());
				unlocked.AddRange(upgrade.GetProperty("unlockedVisitors").EnumerateArray().Select(v => v.GetProperty("index").GetInt64()));
			}
			Assert.Equal(new long[] { 3, 4, 5, 6 }, unlocked);                        // up to 7 customer places
			Assert.Equal(8900, Raw.Long(reply, "GoldChangeEvent", "gold"));          // 40,900 - 32,000
			reply = wire.Send("command", "UpgradeShop", "useGems", false, "gemsPrediction", 0);
			Assert.Null(Raw.Event(reply, "UpgradeShopEvent"));                       // the last level
		}

		[Fact]
		public void ABinFillsAtItsCityRateUpToItsCapacityAndNotInStorage()
		{
			GameServer.Server.Data ??= new GameServer.StaticData(Repo.Data);
			long now = 1_000_000_000_000;
			var p = GameServer.NewPlayer.Create(now);
			var bin = p.FindResource("iron").Bins.Single();
			bin.Quantity = 0;
			GameServer.Session.FillBins(p, now);                                       // a new player's iron mine 1: 5 an hour
			Assert.Equal(now + 720_000, bin.NextAt);
			Assert.Single(GameServer.Session.FillBins(p, now + 3_600_000));
			Assert.Equal(5, bin.Quantity);
			Assert.Equal(now + 4_320_000, bin.NextAt);
			GameServer.Session.FillBins(p, now + 20 * 3_600_000);
			Assert.Equal(20, bin.Quantity);                                           // iron01 holds 20
			Assert.Equal(0, bin.NextAt);
			bin.Quantity = 0;
			bin.NextAt = 0;
			p.FindModule(bin.ModuleId).InLimbo = true;
			Assert.Empty(GameServer.Session.FillBins(p, now));
		}

		/// <summary>
		/// A player who played a while: every tutorial done (the flags SkipTutorials sends) and xp
		/// from the dev console's cheat; signed out again.
		/// </summary>
		static void Prepare(Server server, string deviceId, long xp)
		{
			using var wire = Raw.Device(server, deviceId);
			var tutorials = JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(Repo.Data, "src", "staticdata", "tutorials.json")));
			foreach (var tutorial in tutorials.RootElement.EnumerateObject())
				wire.Send("command", "SetTutorial", "flag", tutorial.Value.GetProperty("index").GetInt64(), "value", true);
			wire.Cheat("give(xp," + xp + ")");
		}
	}
}
