using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
	/// <summary>The tavern: quests and adventures, heroes' gear, healing and repairs.</summary>
	public class HeroesTests : IClassFixture<Server>
	{
		readonly Server _server;
		public HeroesTests(Server server) { _server = server; }

		[Fact]
		public void ANewPlayerSendsHeroesOnAnAdventureAndAStoryInASlotBoughtForGoldAndCollectsWhatTheyBringBack()
		{
			using var client = new Client(_server, "heroes-quests");
			ToTavern(client, "give(crowfeather,1)");   // a feather held already: the story's reward adds to it

			client.Do("click QuestSlotControl1/button");   // the second slot: level 3 reached, 500 gold
			client.WaitFor("Slot add quest");
			client.Do("click goldButton");
			client.WaitFor("textGold \"500\"");
			client.Do("click QuestSlotControl2/button");   // the third: level 6, or 80 gems of the 40 held
			client.WaitFor("BuyWithGemsButton");
			client.Do("click BuyWithGemsButton");
			client.WaitFor("Not enough gems");
			client.Do("click AlertPopupPrefab(Clone)/exitButton");
			client.Do("click AlertPopupPrefab(Clone)/exitButton");   // and the slot's offer under it
			Assert.DoesNotContain("Slot add quest", client.Screen());

			// Theor's story, from the hero in the tavern.
			client.Do("click theor");
			client.WaitFor("Theor's story, part 1");
			client.Do("click itemPrefab(Clone)/selectionButton 1");
			Assert.Contains("questLeaderText \"Theor leads I\"", client.WaitFor("actionButton [button]"));
			client.Do("click actionButton");
			client.WaitFor("questContent [image theor_head]");

			// Garreth and Minh explore the forest from the free slot, and come back at once for gems.
			client.Do("click QuestSlotControl1/button");
			client.Do("click forestCard/selectionButton");
			Assert.Contains("questXp \"24\"", client.WaitFor("questRecommendedPower \"280\""));
			client.Do("click heroSelectionButton");
			client.Do("click garrethCard/selectionButton");
			client.WaitFor("heroLevelText \"1\"");
			client.Do("click heroSelectionButton");
			client.Do("click minhCard/selectionButton");
			client.Do("click actionButton");
			client.WaitFor("questContent [image crowfeather]");
			client.Do("click QuestSlotControl1/button");
			client.WaitFor("Speed up quest");
			client.Do("click gemsButton");
			client.Do("wait 0.3");   // the gems confirmation starts its next frame
			client.Do("click confirmButton");
			client.WaitFor("textGems \"38\"");   // 2 minutes left: 1 + 60 × 0.005367, rounded up
			Assert.Contains("questTimer \"Completed\"", Client.Block(client.Screen(), "QuestSlotControl1"));

			// The story ends on the server's clock (a minute), then Theor brings his reward.
			for (var deadline = DateTime.UtcNow.AddSeconds(75); !Client.Block(client.Screen(), "QuestSlotControl0").Contains("questTimer \"Completed\""); client.Do("wait 1"))
				Assert.True(DateTime.UtcNow < deadline, "the story never ended");
			Assert.Contains("\"isLoop\":true,\"events\":[{\"event\":\"UpdateQuestsEvent\",\"data\":{\"0\":true}}", client.Log);
			client.Do("click QuestSlotControl0/button");
			Assert.Contains("storyText \"The quest went well.\"", client.WaitFor("questResultPrefab(Clone)"));
			client.WaitFor("exitButton [button]\n            buttonText \"Confirm\"");
			client.Do("click questResultPrefab(Clone)/exitButton");
			client.WaitForLog("\"command\":\"AcknowledgeQuest\",\"quest\":0,\"lootAll\":false,\"loot\":[]", 10);
			client.WaitForLog("\"uid\":\"crowfeather\",\"q\":3,", 10);   // the reply

			// Then the explorers: each living hero may find 1 or 2 feathers; one pick from a party of two.
			client.Do("click QuestSlotControl1/button");
			var result = client.WaitFor("questResultPrefab(Clone)");
			Assert.Contains("titleText \"Quest success\"", result);   // 1100 power and more each, for 280
			Assert.Contains("xpText \"24 xp\"", result);   // Garreth
			Assert.Contains("xpText \"26 xp\"", result);   // Minh, a mage: xp +10%
			client.WaitFor("exitButton [button]\n            buttonText \"Confirm\"");
			client.Do("click questResultPrefab(Clone)/exitButton");
			var found = Regex.Matches(_server.Log, @"quest forest: (\w+) finds (\d) crowfeather").Select(m => int.Parse(m.Groups[2].Value)).ToList();
			client.WaitForLog("\"command\":\"AcknowledgeQuest\",\"quest\":1,\"lootAll\":false,\"loot\":[\"garreth\",\"minh\"]", 10);   // both kept: two picks for two
			client.Do("click inventoryButton");
			var feathers = Client.Block(client.WaitFor("InventoryItemCardControl_Inventory_crowfeather"), "InventoryItemCardControl_Inventory_crowfeather");
			Assert.Contains("inventoryText \"" + (3 + found.Sum()) + " / 30\"", feathers);
			Assert.True(client.Quit());
		}

		[Fact]
		public void AHeroWearsGearThatMayBreakOnAQuestAndTheBrokenPiecesAreRepairedOrThrownAway()
		{
			using var client = new Client(_server, "heroes-gear");
			ToTavern(client, "give(steelsword,1)", "give(ironarmor,1)", "give(copperring,1)");
			client.Do("click heroes");
			client.Do("click theorCard/selectionButton");
			Assert.Contains("powerText \"400\"", client.WaitFor("EquipButtonwp"));
			client.Do("click EquipButtonwp");
			// The break chance shown is the server's rule: 1 - adequacy² for a level 5 sword on a level 1 swordsman.
			Assert.Contains("questBreakText \"51%\"", Client.Block(client.WaitFor("InventoryItemCardControl_Quest_steelsword"), "InventoryItemCardControl_Quest_steelsword"));
			client.Do("click InventoryItemCardControl_Quest_steelsword/selectionButton");
			client.WaitFor("Equipsteelsword");
			client.Do("click EquipButtonbd");
			client.Do("click InventoryItemCardControl_Quest_ironarmor/selectionButton");
			client.WaitFor("Equipironarmor");
			client.Do("click EquipButtonjw");
			client.Do("click InventoryItemCardControl_Quest_copperring/selectionButton");
			Assert.Contains("powerText \"470\"", client.WaitFor("Equipcopperring"));
			client.Do("click Equipcopperring");   // taken off: back to the inventory (the slot keeps its button's name), and on again
			client.WaitFor("Equipcopperring [button] [image selectionEmpty]");
			Assert.Contains("\"uid\":\"copperring\",\"q\":1,", client.Log);
			client.Do("click Equipcopperring");
			client.Do("click InventoryItemCardControl_Quest_copperring/selectionButton");
			client.WaitFor("Equipcopperring");
			client.Do("click heroPrefab(Clone)/exitButton");
			client.Do("click cardsListPrefab(Clone)/exitButton");

			// Forest runs until some gear breaks (0.51, 0.36 and 0.36 a run).
			string broken = null;
			for (int run = 0; run < 8 && broken == null; run++)
			{
				int logged = _server.Log.Length;
				var screen = Forest(client, "theor");
				var breaks = Regex.Matches(_server.Log.Substring(logged), @"theor's (\w+) breaks with [\d.]+: broke").Select(m => m.Groups[1].Value).ToList();
				Assert.Contains("brokenAmountText \"" + breaks.Count + "\"", screen);
				if (breaks.Count > 0) { broken = string.Join(",", breaks); break; }
				client.Do("click healAll");
				client.Do("click healConfirm/confirmButton");
				client.WaitFor("healAll [button, disabled]");
				client.Do("click questResultPrefab(Clone)/exitButton");
				client.WaitFor("idleText \"Call to action quest\"");
			}
			Assert.NotNull(broken);
			var pieces = broken.Split(',');

			// The first piece is mended for its repair cost (1 gem: price over the repair curve / 10), the others are thrown away.
			client.Do("click repairButton");
			var repair = client.WaitFor("InventoryItemCardControl_Repair_" + pieces[0]);
			Assert.Contains("repairGemsCost \"1\"", Client.Block(repair, "InventoryItemCardControl_Repair_" + pieces[0]));
			string gems = Regex.Match(repair, "textGems \"(\\d+)\"").Groups[1].Value;
			client.Do("click InventoryItemCardControl_Repair_" + pieces[0] + "/selectionButton");
			client.Do("click contextButton");
			client.Do("click gemsButton");
			client.Do("wait 0.3");   // the gems confirmation starts its next frame
			client.Do("click confirmButton");
			client.WaitFor("textGems \"" + (int.Parse(gems) - 1) + "\"");
			client.WaitFor("exitButton [button]\n            buttonText \"Confirm\"");
			client.Do("click questResultPrefab(Clone)/exitButton");
			client.WaitFor("idleText \"Call to action quest\"");
			Assert.Equal(pieces.Length - 1, Regex.Matches(_server.Log, "UnequipHero theor: broken (\\w+) thrown away").Count);
			client.Do("click heroes");
			client.Do("click theorCard/selectionButton");
			var hero = client.WaitFor("heroPrefab(Clone)");
			Assert.Contains("Equip" + pieces[0] + " [button] [image selectionOk]", hero);
			foreach (var piece in pieces.Skip(1)) Assert.DoesNotContain("Equip" + piece + " ", hero);
			Assert.True(client.Quit());
		}

		[Fact]
		public void AHurtHeroWithBrokenGearIsHealedForGemsOnceThePlayerHasThemAndMustHaveItMendedBeforeQuesting()
		{
			const string device = "heroes-heal";
			using var server = HurtTheor(device);
			using var client = new Client(server, device);
			client.SignIn();
			EnterTavern(client);
			client.Do("click heroes");
			client.Do("click theorCard/selectionButton");
			var hero = client.WaitFor("healButton [button]");
			Assert.Contains("statusIcon [image statusHealing]", hero);
			Assert.Contains("buttonText \"4\"", Client.Block(hero, "healButton"));   // 10 minutes left: 1 + 540 × 0.003955, rounded up
			client.Do("click healButton");   // 1 gem held
			client.WaitFor("Not enough gems");
			client.Do("click AlertPopupPrefab(Clone)/exitButton");
			client.Do("click heroPrefab(Clone)/exitButton");
			client.Do("click cardsListPrefab(Clone)/exitButton");
			client.Cheat("give(gems,20)");
			client.WaitFor("textGems \"21\"");
			client.Do("click heroes");
			client.Do("click theorCard/selectionButton");
			client.Do("click healButton");
			client.Do("click confirmHeal");
			Assert.Contains("statusIcon [image statusReady]", client.WaitFor("textGems \"17\""));
			client.Do("click heroPrefab(Clone)/exitButton");
			client.Do("click cardsListPrefab(Clone)/exitButton");

			// His broken sword keeps him home until it is mended in his equipment.
			client.Do("click QuestSlotControl0/button");
			client.Do("click forestCard/selectionButton");
			client.Do("click heroSelectionButton");
			client.Do("click theorCard/selectionButton");
			client.WaitFor("heroLevelText \"1\"");
			client.Do("click actionButton");
			client.WaitFor("Quest hero broken item warning");
			Assert.DoesNotContain("\"command\":\"StartQuest\"", client.Log);
			client.Do("click questPrefab(Clone)/exitButton");
			client.Do("click heroes");
			client.Do("click theorCard/selectionButton");
			Assert.Contains("Equipsteelsword [button] [image selectionBroken]", client.WaitFor("Equipsteelsword"));
			client.Do("click Equipsteelsword");
			client.WaitFor("Broken items top");
			client.Do("click gemsButton");
			client.Do("wait 0.3");   // the gems confirmation starts its next frame
			client.Do("click confirmButton");
			Assert.Contains("Equipsteelsword [button] [image selectionOk]", client.WaitFor("textGems \"16\""));
			Assert.Contains("<- RepairItem -> [HeroUpdateEvent, GemsChangeEvent]", server.Log);
			Assert.True(client.Quit());
		}

		[Fact]
		public void TheServerRefusesTheQuestsGearAndHealingItsRulesForbid()
		{
			using var socket = Raw.Device(_server, "web_heroes-rules");
			const string forest = "\"adventure\":\"forest\",\"boss\":false,\"quest\":0,\"adventurers\":";
			Refused(socket, "StartQuest", forest + "[{\"uid\":\"garreth\"},{\"uid\":\"minh\"},{\"uid\":\"theor\"}]", "too many companions");   // one at level 1
			Refused(socket, "StartQuest", forest.Replace("false", "true") + "[{\"uid\":\"garreth\"}]", "boss not found yet");   // ten clears first
			Refused(socket, "StartQuest", forest + "[{\"uid\":\"karal\"}]", "hero locked");   // the tavern's second level brings him
			Refused(socket, "StartQuest", "\"hero\":\"garreth\",\"quest\":0,\"adventurers\":[{\"uid\":\"theor\"}]", "not the quest's party");
			Refused(socket, "StartQuest", forest.Replace("\"quest\":0", "\"quest\":1") + "[{\"uid\":\"minh\"}]", "no free quest slot");   // locked
			Assert.Contains("QuestUpdateEvent", socket.Ask("StartQuest", forest + "[{\"uid\":\"garreth\"}]"));
			Refused(socket, "StartQuest", forest + "[{\"uid\":\"minh\"}]", "no free quest slot");   // busy
			Refused(socket, "CompleteQuest", "\"quest\":0", "not done");
			Refused(socket, "EquipHero", "\"hero\":\"garreth\",\"item\":\"shortsword\",\"quality\":0", "hero away on a quest");
			Refused(socket, "EquipHero", "\"hero\":\"theor\",\"item\":\"shortsword\",\"quality\":0", "item not held");
			socket.Ask("CheatCommand", "\"cheatCommand\":\"give(knife,1)\"");
			Refused(socket, "EquipHero", "\"hero\":\"theor\",\"item\":\"knife\",\"quality\":0", "hero can't use it");   // no proficiency for knives
			Refused(socket, "ResetHeroCooldown", "\"customer\":\"theor\",\"gemsPrediction\":1", "hero ready");
			Refused(socket, "UnlockNextSlot", "\"useGems\":false,\"gemsPrediction\":0,\"kind\":\"quests\"", "player level too low");   // level 3 for gold
			socket.Ask("CheatCommand", "\"cheatCommand\":\"give(gems,-29)\"");
			Refused(socket, "FinishQuest", "\"quest\":0,\"gemsPrediction\":2", "not enough gems");   // 2 minutes left: 2 gems
			Refused(socket, "AcknowledgeQuest", "\"quest\":0,\"lootAll\":false,\"loot\":[]", "nothing to acknowledge");
		}

		/// <summary>Sends a command the server must refuse for that reason: its answer changes nothing the command asked.</summary>
		void Refused(Raw socket, string command, string args, string reason)
		{
			int logged = _server.Log.Length;
			var reply = socket.Ask(command, args);
			Assert.DoesNotContain("QuestUpdateEvent", reply);
			Assert.DoesNotContain("UnlockNextSlotEvent", reply);
			for (var deadline = DateTime.UtcNow.AddSeconds(5); !_server.Log.Substring(logged).Contains(command) && DateTime.UtcNow < deadline;) Thread.Sleep(50);
			Assert.Contains(": " + reason, _server.Log.Substring(logged));
		}

		// ---- helpers ----

		/// <summary>A new player at level 3 (the tavern opens with the level 2 bundles), its tutorials skipped, with the cheats given, in the tavern.</summary>
		static void ToTavern(Client client, params string[] cheats)
		{
			client.SignIn();
			client.SkipTutorials();
			client.Cheat(new[] { "give(xp,400)" }.Concat(cheats).ToArray());
			client.WaitFor("levelUp \"LEVEL UP\"");
			client.Do("wait 0.3");   // it may close once its animation has played
			client.Do("click PlayerLevelUpPopupControl(Clone)/exitButton");
			client.WaitFor("fameLevel \"3\"");
			EnterTavern(client);
		}

		/// <summary>Taps the tavern's button (open with the level 2 bundles) and waits for the tavern.</summary>
		static void EnterTavern(Client client)
		{
			client.WaitFor("TavernButton [button]");
			client.Do("click TavernButton");
			client.WaitFor("QuestSlotControl0");
		}

		/// <summary>The hero explores the forest from slot 0, back at once for gems: the result screen once it can be left.</summary>
		static string Forest(Client client, string hero)
		{
			client.Do("click QuestSlotControl0/button");
			client.Do("click forestCard/selectionButton");
			client.Do("click heroSelectionButton");
			client.Do("click " + hero + "Card/selectionButton");
			client.WaitFor("heroLevelText");
			client.Do("click actionButton");
			client.WaitFor("backgroundQuesting");
			client.Do("click QuestSlotControl0/button");
			client.WaitFor("Speed up quest");
			client.Do("click gemsButton");
			client.Do("wait 0.3");   // the gems confirmation starts its next frame
			client.Do("click confirmButton");
			client.WaitFor("questTimer \"Completed\"");
			client.Do("click QuestSlotControl0/button");
			return client.WaitFor("exitButton [button]\n            buttonText \"Confirm\"");
		}

		/// <summary>
		/// A server holding one player of that device at level 3, tutorials done, 1 gem, whose Theor is back
		/// hurt from a quest (10 minutes to heal) with his steel sword broken: the player is made by signing
		/// in, then the server's state file is edited for a second server.
		/// </summary>
		static Server HurtTheor(string deviceId)
		{
			return Server.WithPlayer("web_" + deviceId, player =>
			{
				player["Level"] = 3;
				player["Gems"] = 1;
				player["Tutorials"]["Words"] = new JsonArray(-2, 63, 0, 0, 0, 0, 0, 0);
				var theor = player["Customers"].AsArray().First(c => (string)c["Uid"] == "theor");
				theor["Injured"] = true;
				theor["NextQuestAt"] = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeMilliseconds();
				theor["Equipment"] = new JsonObject { ["wp"] = new JsonObject { ["U"] = "steelsword", ["Q"] = 0, ["B"] = true } };
			});
		}

	}
}
