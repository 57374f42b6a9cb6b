/*
 * Tests hiring workers, spending their skill points and buying employee slots, partly through the
 * client's screens and partly by raw commands, where a reply of "[]" marks a request the server
 * refused. Two kinds of server are used: the class's shared one, where new players start at level
 * 1, and fresh ones from LevelFive, each disposed at the end of its test, holding a level 5 player
 * with two level 3 workers and unspent points. Each test uses its own device id. LevelFive
 * prefixes the id with "web_", as the raw devices' ids are. The gold and gem totals asserted along
 * the way follow from what each step spends.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Tests
{
	public class WorkersTests : IClassFixture<Server>
	{
		readonly Server _server;
		public WorkersTests(Server server) { _server = server; }

		[Fact]
		public void ANewPlayerUnlocksAnEmployeeSlotHiresTheCarpenterAndCraftsHisRecipes()
		{
			using var client = new Client(_server, "workers-hire");
			client.SignIn();
			client.SkipTutorials();
			client.Do("click workers");
			var list = client.WaitFor("carpenterCardControl");
			// Each card is checked in its own block: the carpenter costs 100 gold, the
			// leatherworker 300, and the druid stays locked until guild hall level 2.
			Assert.Contains("goldText \"100\"", Client.Block(list, "carpenterCardControl"));
			Assert.Contains("goldText \"300\"", Client.Block(list, "leatherworkerCardControl"));
			Assert.Contains("Guild hall unlocks at level 2", Client.Block(list, "druidCardControl"));

			client.Do("click carpenterCardControl/selectionButton");
			client.WaitFor("workerNameTxt \"Carpenter\"");
			client.Do("click hireButton");   // the only open slot holds the blacksmith
			client.WaitFor("Another employee");
			// Buying the slot with gold brings the balance to 900; the hire then costs the
			// carpenter's 100, leaving 800.
			client.Do("click goldButton");
			client.WaitFor("textGold \"900\"");
			client.Do("click hireButton");
			client.Do("click hireConfirm");
			var hired = client.WaitFor("textGold \"800\"");
			// Once hired, the worker's detail no longer offers a hire button.
			Assert.DoesNotContain("hireButton", Client.Block(hired, "workerPrefab(Clone)"));

			client.Do("click workerPrefab(Clone)/exitButton");
			client.Do("click workers");
			list = client.WaitFor("carpenterCardControl");
			Assert.Contains("hiredText \"Hired\"", Client.Block(list, "carpenterCardControl"));
			Assert.Contains("descText2 \"2/2\"", list);

			// A second hire needs a third slot: level 3 for gold, or 40 gems of the 30 held.
			client.Do("click leatherworkerCardControl/selectionButton");
			client.WaitFor("workerNameTxt \"Leatherworker\"");
			client.Do("click hireButton");
			client.WaitFor("Another employee");
			client.Do("click BuyWithGemsButton");
			// With 30 gems held and 40 asked, the purchase is refused and the count stays at 30.
			Assert.Contains("textGems \"30\"", client.WaitFor("Not enough gems"));

			client.Do("click workerPrefab(Clone)/exitButton");
			// With the carpenter hired, his recipes, the walking stick and the wooden shield, show
			// among the crafts a slot offers.
			client.Do("click CraftingSlotControl0");
			var craft = client.WaitFor("InventoryItemCardControl_Craft_walkingstick");
			Assert.Contains("InventoryItemCardControl_Craft_woodshield", craft);
			Assert.True(client.Quit());
		}

		[Fact]
		public void NewWorkersAndHeroesShowAsNewUntilSeenAndStaySeenAtTheNextSignIn()
		{
			// The first session marks workers and heroes as seen by opening their lists; the
			// second, under the same device id, must find nothing new and send no flags.
			using (var client = new Client(_server, "workers-seen"))
			{
				client.SignIn();
				client.SkipTutorials();
				client.Do("click workers");
				var list = client.WaitFor("carpenterCardControl");
				Assert.Contains("notificationText \"New!\"", Client.Block(list, "carpenterCardControl"));
				client.Do("click heroes");
				Assert.Contains("notificationText \"New!\"", Client.Block(client.WaitFor("melinaCard"), "melinaCard"));
				Assert.Contains("\"command\":\"SetFlag\",\"flag\":102,\"value\":true", client.Log);   // the carpenter
				// A level-up shows as new only the heroes it unlocks (Albert comes at level 3).
				client.Cheat("give(xp,400)");
				// Closes the popup the level-up brings before opening the heroes list.
				client.ClosePopup("PlayerLevelUpPopupControl", "exitButton");
				client.Do("click heroes");
				var heroes = client.WaitFor("albertCard");
				Assert.Contains("notificationText \"New!\"", Client.Block(heroes, "albertCard"));
				Assert.Contains("notificationText \"\"", Client.Block(heroes, "melinaCard"));
				client.Do("click workers");
				// Seen on the first visit, the carpenter no longer shows as new on the second.
				Assert.Contains("notificationText \"\"", Client.Block(client.WaitFor("carpenterCardControl"), "carpenterCardControl"));
				client.Do("wait 1");   // the flags go one command at a time
				Assert.True(client.Quit());
			}
			using var again = new Client(_server, "workers-seen");
			again.SignIn();
			again.Do("click workers");
			Assert.Contains("notificationText \"\"", Client.Block(again.WaitFor("carpenterCardControl"), "carpenterCardControl"));
			again.Do("click heroes");
			Assert.Contains("notificationText \"\"", Client.Block(again.WaitFor("melinaCard"), "melinaCard"));
			// No flag is set again after signing in; if one is, the failure message lists the
			// log's SetFlag lines.
			Assert.True(!again.Log.Contains("\"command\":\"SetFlag\""), string.Join("\n", again.Log.Split('\n').Where(l => l.Contains("SetFlag"))));
			Assert.True(again.Quit());
		}

		[Fact]
		public void AtLevelFiveAWorkerSpendsAndResetsHisPointsAndAnotherIsHiredAndFired()
		{
			using var server = LevelFive("workers-five");
			using var client = new Client(server, "workers-five");
			client.SignIn();
			client.Do("click workers");
			client.WaitFor("blacksmithCardControl");
			client.Do("click blacksmithCardControl/selectionButton");
			// The blacksmith starts at level 3 with the 4 points LevelFive leaves unspent.
			Assert.Contains("skillsPts \"4\"", client.WaitFor("workerNameTxt \"Blacksmith\""));
			client.Do("click fireButton");
			// Firing is refused while the blacksmith is the only worker.
			client.WaitFor("You can't fire your last worker.");

			// Two points to metalworking, one to weaponcrafting: sent when the detail closes.
			client.Do("click disciplinePrefab(Clone)/addButton 1");
			client.Do("click disciplinePrefab(Clone)/addButton 1");
			client.Do("click disciplinePrefab(Clone)/addButton 2");
			client.Do("click workerPrefab(Clone)/exitButton");
			client.Do("click workers");
			client.WaitFor("blacksmithCardControl");
			client.Do("click blacksmithCardControl/selectionButton");
			// Two points lift metalworking from 10 to 12 and one lifts weaponcrafting to 6,
			// leaving 4 − 3 = 1 point.
			var trained = client.WaitFor("disciplineLevel \"12\"");
			Assert.Contains("disciplineLevel \"6\"", trained);
			Assert.Contains("skillsPts \"1\"", trained);

			client.Do("click resetSkills");   // the blacksmith's pay is 0 gold: 1 gem at least
			client.WaitFor("Give back every skill point");
			client.Do("click gemsButton");
			client.Do("click gemsConfirm/confirmButton");
			// The reset gives back all 4 points, metalworking returns to 10, and one gem is spent:
			// 30 − 1 = 29.
			var reset = client.WaitFor("skillsPts \"4\"");
			Assert.Contains("disciplineLevel \"10\"", reset);
			Assert.Contains("textGems \"29\"", reset);

			client.Do("click workerPrefab(Clone)/exitButton");
			client.Do("click workers");
			client.WaitFor("carpenterCardControl");
			client.Do("click carpenterCardControl/selectionButton");
			client.Do("click hireButton");
			client.WaitFor("Another employee");
			client.Do("click goldButton");
			client.WaitFor("textGold \"900\"");
			client.Do("click hireButton");
			client.Do("click hireConfirm");   // a level 3 carpenter: 100 + 2^1.5 × 100 × 1.5, as 520
			// 900 − 520 = 380 gold left.
			client.WaitFor("textGold \"380\"");
			client.Do("click fireButton");
			// Firing warns that hiring again costs the same 520.
			client.WaitFor("Hiring again costs 520 gold.");
			client.Do("click positiveButton");
			var fired = client.WaitFor("hireButton");
			// Once fired, the carpenter is offered for hire again and shows no fire button.
			Assert.DoesNotContain("fireButton", fired);
			Assert.True(client.Quit());
		}

		[Fact]
		public void TheServerHiresOnlyUnlockedWorkersIntoOpenSlotsAndFiresFromLevelFive()
		{
			// Raw commands on the shared server, to a level 1 player holding 30 gems and one
			// employee slot, which the blacksmith fills.
			using var ws = Raw.Device(_server, "web_workers-hire-rules");
			Assert.Equal("[]", ws.Ask("HireWorker", "\"worker\":\"druid\""));        // locked: guild hall level 2
			Assert.Equal("[]", ws.Ask("HireWorker", "\"worker\":\"carpenter\""));    // no open slot
			// 10 gems buy the second employee slot, at index 1, leaving 30 − 10 = 20.
			var unlock = ws.Ask("UnlockNextSlot", "\"kind\":\"employees\",\"useGems\":true,\"gemsPrediction\":10");
			Assert.Contains("\"index\":1,\"kind\":\"employees\"", unlock);
			Assert.Contains("\"gems\":20", unlock);
			Assert.DoesNotContain("UnlockNextSlotEvent", ws.Ask("UnlockNextSlot", "\"kind\":\"employees\",\"useGems\":false,\"gemsPrediction\":0"));  // level 3
			Assert.DoesNotContain("UnlockNextSlotEvent", ws.Ask("UnlockNextSlot", "\"kind\":\"employees\",\"useGems\":true,\"gemsPrediction\":40")); // 20 gems
			// The hire fills slot 1, costs 100 gold with 900 left, and brings the carpenter's
			// recipes.
			var hire = ws.Ask("HireWorker", "\"worker\":\"carpenter\"");
			Assert.Contains("\"index\":1,\"uid\":\"carpenter\"", hire);
			Assert.Contains("\"gold\":900", hire);
			Assert.Contains("\"uid\":\"walkingstick\"", hire);
			Assert.Contains("\"woodworking\":10,\"woodworking_capacity\"", hire);   // the modifier: the hired workers' points
			Assert.Equal("[]", ws.Ask("HireWorker", "\"worker\":\"carpenter\""));    // hired already
			Assert.Equal("[]", ws.Ask("FireEmployee", "\"worker\":\"carpenter\""));  // level 1

			// Firing is checked on a level 5 server, since at level 1 it is refused whatever the
			// worker.
			using var five = LevelFive("workers-fire-rules");
			using var ws5 = Raw.Device(five, "web_workers-fire-rules");
			Assert.Equal("[]", ws5.Ask("FireEmployee", "\"worker\":\"blacksmith\""));  // the last worker
			Assert.Equal("[]", ws5.Ask("FireEmployee", "\"worker\":\"carpenter\""));   // not hired
		}

		[Fact]
		public void TheServerSpendsOnlyFreePointsOnHeldDisciplinesAndChargesTheResetInGoldOrGems()
		{
			using var five = LevelFive("workers-points-rules");
			using var ws = Raw.Device(five, "web_workers-points-rules");
			// Set sends the carpenter's whole discipline map; a refused map comes back as "[]".
			string Set(string disciplines) { return ws.Ask("SetWorkerDisciplines", "\"worker\":\"carpenter\",\"disciplines\":{" + disciplines + "}"); }
			Assert.Equal("[]", Set("\"woodworking\":9"));                          // points taken off
			Assert.Equal("[]", Set("\"woodworking\":10,\"metalworking\":1"));      // a discipline he hasn't
			Assert.Equal("[]", Set("\"woodworking\":15"));                         // 5 of 4 free points
			// Woodworking 10 → 12 takes two of the 4 free points and craftsmanship takes the other
			// two, leaving 0 free.
			var set = Set("\"woodworking\":12,\"craftsmanship\":7");
			Assert.Contains("\"free\":0", set);
			Assert.DoesNotContain("UpdateFullModifierEvent", set);                 // not hired: no points in the shop
			Assert.Equal("[]", ws.Ask("ResetWorkerDisciplines", "\"worker\":\"blacksmith\",\"useGems\":true,\"gemsPrediction\":1"));  // nothing spent

			// Level 3: pay 520, so the reset costs 520 gold or 6 gems (the gold curve: 1 gem a 100 gold, rounded up).
			var gems = ws.Ask("ResetWorkerDisciplines", "\"worker\":\"carpenter\",\"useGems\":true,\"gemsPrediction\":6");
			// Paid in gems, the reset returns all 4 points and puts woodworking back to 10: 30 − 6
			// = 24 gems.
			Assert.Contains("\"free\":4", gems);
			Assert.Contains("\"woodworking\":10", gems);
			Assert.Contains("\"gems\":24", gems);
			// The points are spent again and a slot is bought with gold (down to 900), so the
			// level 3 carpenter can be hired for 520, leaving 380.
			Set("\"woodworking\":14");
			ws.Ask("UnlockNextSlot", "\"kind\":\"employees\",\"useGems\":false,\"gemsPrediction\":0");
			Assert.Contains("\"gold\":380", ws.Ask("HireWorker", "\"worker\":\"carpenter\""));
			Assert.Equal("[]", ws.Ask("ResetWorkerDisciplines", "\"worker\":\"carpenter\",\"useGems\":false,\"gemsPrediction\":0"));  // 520 of 380 gold
			// The gem reset still costs 6: 24 − 6 = 18.
			var hired = ws.Ask("ResetWorkerDisciplines", "\"worker\":\"carpenter\",\"useGems\":true,\"gemsPrediction\":6");
			Assert.Contains("\"gems\":18", hired);
			Assert.Contains("\"woodworking\":10,\"woodworking_capacity\"", hired);   // hired: the shop's points follow
		}

		/// <summary>
		/// A server holding one player of that device at level 5, tutorials done, whose blacksmith and
		/// carpenter reached level 3 with their 4 skill points (what crafting gives) unspent: the player
		/// is started by signing in, then the server's state file is edited for a second server.
		/// </summary>
		static Server LevelFive(string deviceId)
		{
			return Server.WithPlayer("web_" + deviceId, player =>
			{
				player["Level"] = 5;
				player["Tutorials"]["Words"] = new JsonArray(-2, 63, 0, 0, 0, 0, 0, 0);
				// Only the blacksmith and carpenter entries are edited; other workers keep their
				// stored values.
				foreach (var worker in player["Workers"].AsArray().Where(w => (string)w["Uid"] == "blacksmith" || (string)w["Uid"] == "carpenter"))
				{
					worker["Level"] = 3;
					worker["Free"] = 4;
				}
			});
		}

	}
}
