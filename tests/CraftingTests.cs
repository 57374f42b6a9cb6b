/*
 * Covers crafting both through the UI and by raw commands, all against one Server shared by the
 * class through IClassFixture. Because the server is shared, each test uses its own device id to
 * keep its player apart. The UI tests start from NewPlayer and use Craft and CraftNow, which open
 * slot 0's recipe list, pick a card, speed the craft up with gems and collect it. The rule tests
 * send commands through Raw.Device and check the events in each reply. Their gold, gem and iron
 * figures follow from a new player's 1000 gold, 30 gems and 40 iron. Some tests sign out and back
 * in under the same device id because certain features only appear on a later visit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Tests
{
	/// <summary>Crafting jobs: craft, collect, upgrade, speed up, cancel, unlock slots, auto-craft, fusion, blueprints, inventory.</summary>
	public class CraftingTests : IClassFixture<Server>
	{
		/// <summary>
		/// One server for every test in the class; players stay apart only through their distinct
		/// device ids.
		/// </summary>
		readonly Server _server;
		public CraftingTests(Server server) { _server = server; }

		// A new player: 1000 gold, 30 gems, 40 iron; the blacksmith (metalworking 10) knows the knife
		// (3 iron, a minute), the iron cap (5 iron, 72 s) and the throwing knives (1 iron and 2 knives).

		[Fact]
		public void ANewPlayerCraftsTwoItemsSpeedsOneUpWithAGemAndCollectsIt()
		{
			using var client = NewPlayer("crafting-craft");
			// 40 − 3 iron for the knife = 37, the figure waited for two lines down.
			Craft(client, "CraftingSlotControl0", "knife");
			// This is a prefix match: any timer reading that begins with 5 shows the minute-long
			// craft is counting down.
			client.WaitFor("craftingTimer \"5");
			client.WaitFor("resourceQuantity \"37\"");
			Craft(client, "CraftingSlotControl1", "ironcap");
			// 37 − 5 for the iron cap = 32.
			client.WaitFor("resourceQuantity \"32\"");

			client.Do("click CraftingSlotControl0");
			// Client.Block narrows the screen to the gems button, whose price for what is left of
			// the knife is 1 gem.
			Assert.Contains("buttonText \"1\"", Client.Block(client.WaitFor("Speed up item"), "gemsButton"));
			client.Do("click gemsButton");
			client.Do("click confirmButton");
			// 30 − 1 = 29.
			client.WaitFor("textGems \"29\"");
			client.WaitFor("Call to action collect");
			client.Do("click CraftingSlotControl0");
			var screen = client.WaitFor("inventoryText \"1<");
			Assert.Contains("fameProgress [slider 10]", screen);   // the knife's xp
			// After collection the first slot is idle again.
			Assert.Contains("idleText \"Call to action craft\"", Client.Block(screen, "craftingSlotPrefab(Clone)"));
			Assert.True(client.Quit());
		}

		[Fact]
		public void TheThirdKnifeUnlocksTheShortSwordAndTheFifthComesGoodAndIsUpgradedWithAGem()
		{
			using var client = NewPlayer("crafting-quality");
			for (int i = 1; i <= 5; i++)
			{
				// Each knife is sped up and collected; the wait text tracks the running inventory
				// count from 1 to 5.
				CraftNow(client, "knife", "inventoryText \"" + i + "<");
				// The third craft opens a recipe popup that must be closed before the next craft
				// can start.
				if (i == 3)
				{
					client.WaitFor("itemName \"SHORT SWORD\"");
					client.ClosePopup("RecipeUnlockPopupControl", "exitPanel");
				}
			}
			var popup = client.WaitFor("ExceptionnalCraftPopupControl");
			Assert.Contains("itemName \"Good Knife\"", popup);
			Assert.Contains("qualityText \"Great\"", popup);
			// Five speed-ups at one gem each: 30 − 5 = 25.
			Assert.Contains("textGems \"25\"", popup);
			// The short pause lets the popup accept taps before the upgrade button is pressed.
			client.Do("wait 0.5");
			client.Do("click upgradeButton");
			client.Do("click upgradeConfirm/confirmButton");
			// The upgrade costs one gem.
			client.WaitFor("textGems \"24\"");

			client.Do("click inventoryButton");
			client.WaitFor("InventoryItemCardControl_Inventory_knife");
			client.Do("click InventoryItemCardControl_Inventory_knife/selectionButton");
			var detail = client.WaitFor("itemQualityTxt");
			Assert.Contains("itemQualityTxt \"Great\"", detail);
			Assert.Contains("inventoryText \"1\"", detail);
			Assert.True(client.Quit());
		}

		[Fact]
		public void ANewPlayerUnlocksTheThirdSlotForGoldButNotTheFourthForGemsHeLacks()
		{
			using var client = NewPlayer("crafting-slots");
			client.Do("click CraftingSlotControl2/button");
			// The third slot costs 200 gold.
			Assert.Contains("buttonText \"200\"", Client.Block(client.WaitFor("Slot add craft"), "goldButton"));
			client.Do("click goldButton");
			// 1000 − 200 = 800.
			client.WaitFor("textGold \"800\"");
			// Once the slot is unlocked it shows its craft prompt, and the next slot appears.
			Assert.Contains("Call to action craft", Client.Block(client.WaitFor("CraftingSlotControl3"), "CraftingSlotControl2"));

			client.Do("click CraftingSlotControl3/button");
			var popup = client.WaitFor("Slot add craft");
			// The fourth slot's gold button is disabled for a new player.
			Assert.Contains("customButton [button, disabled]", popup);   // gold from level 4
			client.Do("click BuyWithGemsCraftSlotButton");
			// The gem count stays at 30 because the purchase was refused.
			Assert.Contains("textGems \"30\"", client.WaitFor("Not enough gems"));
			// Splitting the log on the command and skipping the first piece counts how often it
			// was sent: once.
			Assert.Single(client.Log.Split("\"command\":\"UnlockNextSlot\"").Skip(1));   // the gold one only
			Assert.True(client.Quit());
		}

		[Fact]
		public void AutoCraftingTheThrowingKnivesNeedsGemsUntilTheSlotIsMadeAnAutoCraftSlot()
		{
			using var client = NewPlayer("crafting-auto");
			client.Do("click CraftingSlotControl0");
			client.WaitFor("InventoryItemCardControl_Craft_throwingknives");
			client.Do("click InventoryItemCardControl_Craft_throwingknives/selectionButton");
			var missing = client.WaitFor("missingComponentsPrefab(Clone)");
			Assert.Contains("componentQuantity \"0 / 2\"", missing);   // two knives
			client.Do("click autoButton");
			// Auto mode counts 7 iron: 1 for the throwing knives and 3 for each of the two knives.
			Assert.Contains("componentQuantity \"7 / 7\"", client.WaitFor("craftingTime \"2m 0s\""));   // the knives' iron too
			client.Do("click missingComponentsPrefab(Clone)/craftButton");
			client.WaitFor("Not enough gems");   // 50 gems a craft in a slot without auto-craft
			client.Do("click AlertPopupPrefab(Clone)/exitButton");

			client.Do("click unlockButton");
			client.WaitFor("Single precraft confirmation title");
			client.Do("click AlertPopupPrefab(Clone)/positiveButton");
			// Unlocking auto-craft on the slot costs 10 gems: 30 − 10 = 20.
			client.WaitFor("textGems \"20\"");
			client.Do("click missingComponentsPrefab(Clone)/craftButton");
			// 40 − 7 iron = 33, and the gems stay at 20, so the auto-craft took no gems.
			var screen = client.WaitFor("resourceQuantity \"33\"");
			Assert.Contains("textGems \"20\"", screen);
			Assert.Contains("\"command\":\"CraftItem\",\"object\":\"throwingknives\",\"slot\":0,\"useAuto\":true,\"useGems\":false", client.Log);
			Assert.True(client.Quit());
		}

		[Fact]
		public void ALevelThreePlayerCancelsAKnifeAndGetsItsIronBack()
		{
			using var client = NewPlayer("crafting-cancel");
			client.Cheat("give(xp,400)");   // cancelling comes at level 3
			client.ClosePopup("PlayerLevelUpPopupControl", "exitButton");
			Craft(client, "CraftingSlotControl0", "knife");
			client.WaitFor("resourceQuantity \"37\"");
			client.Do("click CraftingSlotControl0");
			// At level 3 the speed-up dialog offers the cancel button.
			Assert.Contains("negativeButton [button]", client.WaitFor("Speed up item"));
			client.Do("click negativeButton");
			client.WaitFor("Slot cancel");
			client.Do("click AlertPopupPrefab(Clone)/positiveButton");
			// The 3 iron comes back: 37 → 40.
			var screen = client.WaitFor("resourceQuantity \"40\"");
			Assert.Contains("idleText \"Call to action craft\"", Client.Block(screen, "craftingSlotPrefab(Clone)"));
			Assert.True(client.Quit());
		}

		[Fact]
		public void APlayerFavoursDisablesAndTrashesAKnifeAndTheInventoryKeepsItsFilter()
		{
			using var client = NewPlayer("crafting-inventory");
			client.Cheat("give(xp,2000)");   // disabling a quality comes at level 5
			client.ClosePopup("PlayerLevelUpPopupControl", "exitButton");
			CraftNow(client, "knife");
			CraftNow(client, "knife");
			client.Do("click inventoryButton");
			// The wood chest's card is visible before filtering, so its absence afterwards is the
			// filter's doing.
			client.WaitFor("InventoryItemCardControl_Inventory_chest_wood");
			client.Do("click filter_wd");
			Assert.DoesNotContain("chest_wood", client.WaitFor("InventoryItemCardControl_Inventory_knife"));
			client.Do("click cardsListPrefab(Clone)/exitButton");
			client.Do("click inventoryButton");
			client.WaitFor("InventoryItemCardControl_Inventory_knife");
			// Reopening the inventory without clicking the filter still hides the chest.
			Assert.DoesNotContain("chest_wood", client.Screen());   // the filter is kept

			client.Do("click InventoryItemCardControl_Inventory_knife/selectionButton");
			var detail = client.WaitFor("itemNameTxt \"Knife\"");
			Assert.Contains("leftText \"Iron\"", detail);   // the recipe: 3 iron, metalworking 10, a minute
			Assert.Contains("rightText \"3\"", detail);
			Assert.Contains("leftText \"Metalworking\"", detail);
			Assert.Contains("timeText \"1m 0s\"", detail);
			// Two knives crafted out of the three counted here.
			Assert.Contains("itemProgressText \"2/3\"", detail);
			client.Do("click favButton");
			client.WaitFor("favImage [image favoriteSprite]");
			client.Do("click disableButton");
			client.WaitFor("disableImage [image disabledSprite]");
			client.Do("click trashButton");
			client.WaitFor("Trash item confirmation");
			client.Do("click AlertPopupPrefab(Clone)/positiveButton");
			// Trashing one of two leaves 1.
			client.WaitFor("inventoryText \"1\"");
			client.Do("click itemPrefab(Clone)/exitButton");
			var list = client.WaitFor("backgroundImage [image starCardUp]");   // a favourite
			Assert.Contains("inventoryText \"1\"", Client.Block(list, "InventoryItemCardControl_Inventory_knife"));
			// The trash goes out as the detail closes: one knife of quality 0.
			client.WaitForLog("\"command\":\"DeleteInventoryItems\",\"items\":[{\"uid\":\"knife\",\"quality\":\"0\",\"quantity\":\"1\"}]");
			Assert.Contains("\"command\":\"FavoriteItem\",\"itemUid\":\"knife\",\"favorite\":true", client.Log);
			// Disabling covers only quality 0, the normal knives.
			Assert.Contains("\"command\":\"DisableItem\",\"itemUid\":\"knife\",\"disable\":true,\"quality\":0", client.Log);
			Assert.True(client.Quit());
		}

		[Fact]
		public void ALevelFivePlayerWithAFusionTableFusesThreeKnivesAndTwoIronCapsIntoAGoodItem()
		{
			using (var client = NewPlayer("crafting-fusion"))
			{
				// Level 5, enough gold for the table, and the five items for a fusion.
				client.Cheat("give(xp,2000)", "give(gold,3000)", "give(knife,3)", "give(ironcap,2)");
				client.ClosePopup("PlayerLevelUpPopupControl", "exitButton");
				client.Do("click modules");
				client.Do("click filter_workstation");
				client.WaitFor("fusiontable01Card");
				client.Do("click fusiontable01Card/selectionButton");
				client.Do("click goldButton");
				client.Do("click grass");
				// 1000 + 3000 − the table's price = 1,000, confirming the gold purchase.
				client.WaitFor("textGold \"1,000\"");
				Assert.True(client.Quit());
			}
			// A new Client with the same device id is the same player on the next visit.
			using var again = new Client(_server, "crafting-fusion");   // the workshop offers fusion from the next visit on
			again.SignIn();
			again.Do("click fusionBtn");
			// Each of the five ingredient slots is filled in turn with the item listed beside it.
			foreach (var (button, item) in new[] { (1, "knife"), (2, "knife"), (3, "knife"), (4, "ironcap"), (5, "ironcap") })
			{
				again.WaitFor("ingredient" + button + "Button");
				again.Do("click ingredient" + button + "Button");
				again.WaitFor("InventoryItemCardControl_Fusion_" + item);
				again.Do("click InventoryItemCardControl_Fusion_" + item + "/selectionButton");
			}
			again.WaitFor("fusionPrefab(Clone)");
			again.Do("click startButton");
			var screen = again.WaitFor("moduleImage [image icon_fusion]");
			// All three knives went into the fusion.
			Assert.Contains("inventoryText \"0<", screen);
			again.Do("click CraftingSlotControl0");
			again.WaitFor("Speed up fusion");
			again.Do("click gemsButton");
			again.Do("click confirmButton");
			again.WaitFor("Call to action collect");
			again.Do("click CraftingSlotControl0");
			var window = again.WaitFor("fusionPrefab(Clone)");
			Assert.Contains("buttonText \"Complete\"", window);
			// Which of the two items comes out is read from the result sprite rather than assumed.
			var result = Client.Block(window, "result1Rect").Contains("[sprite knife]") ? "knife" : "ironcap";   // what comes out
			again.Do("click startButton");
			again.WaitFor("inventoryText \"1<");
			again.Do("click fusionPrefab(Clone)/exitButton");
			again.Do("click inventoryButton");
			again.WaitFor("InventoryItemCardControl_Inventory_" + result);
			again.Do("click InventoryItemCardControl_Inventory_" + result + "/selectionButton");
			Assert.Contains("itemQualityTxt \"Good\"", again.WaitFor("itemQualityTxt"));   // one above the parts' quality
			// No exception trace from the fusion event handler shows up in the client log.
			Assert.DoesNotContain("at Bellanor.SlotFusionEvent", again.Log);
			Assert.True(again.Quit());
		}

		[Fact]
		public void ALevelFivePlayerOpensTheUnlockTreeFromTheNewsAndSeesWhatTheCityBuildingsBring()
		{
			using (var client = new Client(_server, "crafting-tree"))
			{
				client.SignIn();
				// Levelled on the first visit, so the news promotion appears on the second.
				client.Cheat("give(xp,2000)");
				Assert.True(client.Quit());
			}
			using var again = new Client(_server, "crafting-tree");
			again.SignIn();
			again.WaitFor("PromotionTemplateCity(Clone)");
			again.Do("click PromotionTemplateCity(Clone)/action");
			// The tree is read as one screen; each building's part is then cut out with
			// Client.Block.
			var tree = again.WaitFor("closeTree");
			var tavern = Client.Block(tree, "tavern");
			Assert.Contains("bubbleText \"Minh\"", tavern);   // open to this player
			Assert.Contains("heroHeadImage [image karal_head]", tavern);
			Assert.Contains("bubbleText \"???\"", tavern);    // Karal needs the tavern's next level
			var guildhall = Client.Block(tree, "guildhall");
			Assert.Contains("bubbleText \"The carpenter\"", guildhall);
			Assert.Contains("heroHeadImage [image bowyer_head]", guildhall);
			Assert.Contains("townhall", tree);
			again.Do("click closeTree");
			// Gone confirms the tree has actually closed.
			again.Gone("closeTree");
			Assert.True(again.Quit());
		}

		[Fact]
		public void ADailyGoalMetBringsAFragmentThatBuysTheIronMaceBlueprintANewPlayerCouldNot()
		{
			string goal;   // today's: craft 3 of a known recipe
			using (var first = NewPlayer("crafting-blueprints"))
			{
				first.Cheat("give(xp,3600)", "give(knife,6)");   // level 6, where daily goals start; knives for throwing knives
				// The log prefix of the daily goal push; the goal's item uid follows it directly.
				const string pushed = "\"event\":\"DailyGoalUpdateEvent\",\"data\":{\"uid\":\"dg_craft_item\",\"type\":\"ci\",\"what\":\"";
				first.WaitForLog(pushed);
				// Takes the text after the prefix up to the next quote, which is the item uid to
				// craft.
				goal = first.Log.Substring(first.Log.IndexOf(pushed) + pushed.Length).Split('"')[0];
				Assert.True(first.Quit());
			}
			using var client = new Client(_server, "crafting-blueprints");
			client.SignIn();
			client.WaitFor("promotionsPrefab(Clone)");   // the news, from level 5
			client.Do("click promotionsPrefab(Clone)/exitButton");
			client.Gone("promotionsPrefab(Clone)");
			var offer = Blueprints(client);
			Assert.Contains("itemName \"Iron Mace\"", offer);
			Assert.Contains("blueprintText \"1\"", offer);   // (level 1 × 1) ^ 1.5 fragments
			Assert.Contains("text \"0\"", Client.Block(offer, "blueprintsBannerPrefab(Clone)"));   // held
			// With no fragment held, the purchase button is disabled.
			Assert.Contains("selectionButton [button, disabled]", offer);
			client.Do("click cardsListPrefab(Clone)/exitButton");
			client.Gone("blueprintsPrefab(Clone)");
			// No purchase command was ever sent.
			Assert.DoesNotContain("PurchaseBlueprint", client.Log);

			// The goal, on the objectives panel.
			client.Do("click shop");
			client.WaitFor("descriptionText \"Craft 3 ");
			// Each craft lowers the goal's remaining count; after the third, a popup is waited for
			// instead.
			for (int i = 1; i <= 3; i++)
				CraftNow(client, goal, i < 3 ? "descriptionText \"Craft " + (3 - i) + " " : "PopupControl(Clone)");
			// The item's level-up from its third craft comes first: a recipe (knife, iron cap) or a better price.
			for (var deadline = DateTime.UtcNow.AddSeconds(30); !client.Screen().Contains("FragmentPopupControl"); client.Do("wait 0.5"))
			{
				// Stops after thirty seconds with the screen in the message, rather than looping
				// forever.
				if (DateTime.UtcNow > deadline) throw new Xunit.Sdk.XunitException("no fragment popup:\n" + client.Screen());
				// Level-up popups are dismissed as they appear.
				if (client.Screen().Contains("ItemPopupControl")) client.Do("click ItemPopupControl(Clone)/okButton");
				if (!client.Screen().Contains("RecipeUnlockPopupControl")) continue;
				// The recipe popup ignores taps during its first second, hence the pause.
				client.Do("wait 1.2");   // the popup takes taps after its first second
				client.Do("click exitPanel");
			}
			client.Do("click FragmentPopupControl(Clone)/okButton");
			offer = Blueprints(client);
			// The goal's fragment is now held.
			Assert.Contains("text \"1\"", Client.Block(offer, "blueprintsBannerPrefab(Clone)"));
			client.Do("click selectionButton");
			client.WaitFor("Blueprint purchase confirmation");
			client.Do("click AlertPopupPrefab(Clone)/positiveButton");
			// Buying the blueprint unlocks the Iron Mace recipe.
			Assert.Contains("itemName \"IRON MACE\"", client.WaitFor("RecipeUnlockPopupControl"));
			Assert.True(client.Quit());
		}

		/// <summary>Goes to the tavern and opens the bartender's blueprints.</summary>
		static string Blueprints(Client client)
		{
			client.WaitFor("TavernButton [button]");
			client.Do("click TavernButton");
			client.WaitFor("barman");
			client.Do("click barman");
			// Returns only the blueprints window's part of the screen.
			return Client.Block(client.WaitFor("blueprintsPrefab(Clone)"), "blueprintsPrefab(Clone)");
		}

		// The rules the jobs rest on, straight against the server stand-in.

		[Fact]
		public void ACraftIsRefusedWithoutRecipeResourcesOrAFreeSlotAndLeavesEverythingAsItWas()
		{
			using var raw = Raw.Device(_server, "crafting-rules-craft");
			var reply = raw.Send("command", "CraftItem", "object", "shortsword", "slot", 0, "useAuto", false, "useGems", false);
			Assert.Null(Raw.Event(reply, "SlotCraftEvent"));   // not known yet
			// A refused craft still answers with the slot's state, here still empty.
			Assert.Equal(JsonValueKind.Null, Raw.Event(reply, "SlotUpdateEvent").Value.GetProperty("type").ValueKind);

			reply = raw.Send("command", "CraftItem", "object", "knife", "slot", 0, "useAuto", false, "useGems", false);
			var craft = Raw.Event(reply, "SlotCraftEvent").Value;
			// A minute in milliseconds.
			Assert.Equal(60000, craft.GetProperty("end").GetInt64() - craft.GetProperty("begin").GetInt64());
			// 40 − 3 = 37.
			Assert.Equal(37, Raw.Long(reply, "ResourceChangeEvent", "stored"));
			reply = raw.Send("command", "CraftItem", "object", "ironcap", "slot", 0, "useAuto", false, "useGems", false);
			Assert.Null(Raw.Event(reply, "SlotCraftEvent"));   // busy
			// The slot still holds the knife.
			Assert.Equal("knife", Raw.Event(reply, "SlotUpdateEvent").Value.GetProperty("uid").GetString());

			// Auto-crafting in a slot without auto-craft costs 50 gems, more than the 30 held.
			reply = raw.Send("command", "CraftItem", "object", "throwingknives", "slot", 1, "useAuto", true, "useGems", true);
			Assert.Null(Raw.Event(reply, "SlotCraftEvent"));
			// The gems stay at 30: nothing was charged.
			Assert.Equal(30, Raw.Long(reply, "GemsChangeEvent", "gems"));
			// Without it, the two knives are missing.
			reply = raw.Send("command", "CraftItem", "object", "throwingknives", "slot", 1, "useAuto", false, "useGems", false);
			Assert.Null(Raw.Event(reply, "SlotCraftEvent"));
			// The iron stays at 37.
			Assert.Equal(37, Raw.Long(reply, "ResourceChangeEvent", "stored"));

			// Seven iron caps take 35 of the 37 iron: an eighth is refused.
			raw.Send("command", "CraftItem", "object", "ironcap", "slot", 1, "useAuto", false, "useGems", false);
			// One cap before the loop plus six inside it makes seven, each finished for 2 gems and
			// stored.
			for (int i = 0; i < 6; i++)
			{
				raw.Send("command", "FinishSlotCraft", "slot", 1, "gemsPrediction", 2);
				raw.Send("command", "StoreItem", "slot", 1);
				raw.Send("command", "CraftItem", "object", "ironcap", "slot", 1, "useAuto", false, "useGems", false);
			}
			reply = raw.Send("command", "UnlockNextSlot", "useGems", false, "gemsPrediction", 0, "kind", "slots");
			// Slot index 2 is unlocked for 200 gold: 1000 → 800.
			Assert.Equal(2, Raw.Long(reply, "UnlockNextSlotEvent", "index"));
			Assert.Equal(800, Raw.Long(reply, "GoldChangeEvent", "gold"));
			reply = raw.Send("command", "CraftItem", "object", "ironcap", "slot", 2, "useAuto", false, "useGems", false);
			Assert.Null(Raw.Event(reply, "SlotCraftEvent"));
			// 37 − 35 = 2 iron, short of the 5 a cap needs.
			Assert.Equal(2, Raw.Long(reply, "ResourceChangeEvent", "stored"));
			// The next slot needs level 4 for gold, 50 gems for gems.
			reply = raw.Send("command", "UnlockNextSlot", "useGems", false, "gemsPrediction", 0, "kind", "slots");
			Assert.Null(Raw.Event(reply, "UnlockNextSlotEvent"));
			// The gold stays at 800.
			Assert.Equal(800, Raw.Long(reply, "GoldChangeEvent", "gold"));
		}

		[Fact]
		public void SpeedingUpCostsTheGemsOfTheTimeLeftCancellingGivesTheIronBackAndAnItemIsStoredOnlyWhenDone()
		{
			using var raw = Raw.Device(_server, "crafting-rules-slots");
			raw.Send("command", "CraftItem", "object", "ironcap", "slot", 0, "useAuto", false, "useGems", false);
			// Storing before the craft is done leaves nothing in the inventory and the cap still
			// in its slot.
			var reply = raw.Send("command", "StoreItem", "slot", 0);
			Assert.Equal(0, Raw.Event(reply, "StoreItemEvent").Value.GetProperty("inventoryItem").GetProperty("q").GetInt64());   // not done: settles the prediction only
			Assert.Equal("ironcap", Raw.Event(reply, "SlotUpdateEvent").Value.GetProperty("uid").GetString());

			reply = raw.Send("command", "FinishSlotCraft", "slot", 0, "gemsPrediction", 2);
			// 30 − 2 = 28.
			Assert.Equal(28, Raw.Long(reply, "GemsChangeEvent", "gems"));   // 72 s: 1 gem a minute, then a bit more
			reply = raw.Send("command", "StoreItem", "slot", 0);
			Assert.Equal(1, Raw.Event(reply, "StoreItemEvent").Value.GetProperty("inventoryItem").GetProperty("q").GetInt64());
			Assert.Equal(20, Raw.Long(reply, "XpChangeEvent", "xp"));   // the iron cap's xp, to the player
			Assert.Equal(20, Raw.Long(reply, "WorkerGainXpEvent", "gained"));   // and to the blacksmith

			raw.Send("command", "CraftItem", "object", "knife", "slot", 0, "useAuto", false, "useGems", false);
			reply = raw.Send("command", "CancelSlotCraft", "slot", 0);
			// 40 − 5 for the cap = 35; the knife's 3 are taken and then returned on cancelling.
			Assert.Equal(35, Raw.Long(reply, "ResourceChangeEvent", "stored"));
			Assert.Equal(JsonValueKind.Null, Raw.Event(reply, "SlotUpdateEvent").Value.GetProperty("type").ValueKind);
			reply = raw.Send("command", "FinishSlotCraft", "slot", 0, "gemsPrediction", 1);
			Assert.Equal(28, Raw.Long(reply, "GemsChangeEvent", "gems"));   // nothing runs: nothing paid

			// Auto-craft slots cost 10 gems, then 20.
			reply = raw.Send("command", "UnlockSlotAutoCraft", "slot", 0, "gemsPrediction", 10);
			Assert.True(Raw.Event(reply, "SlotUpdateEvent").Value.GetProperty("auto").GetBoolean());
			Assert.Equal(18, Raw.Long(reply, "GemsChangeEvent", "gems"));
			reply = raw.Send("command", "UnlockSlotAutoCraft", "slot", 1, "gemsPrediction", 20);
			// The second slot's 20 exceeds the 18 held, so it is refused.
			Assert.False(Raw.Event(reply, "SlotUpdateEvent").Value.GetProperty("auto").GetBoolean());
			Assert.Equal(18, Raw.Long(reply, "GemsChangeEvent", "gems"));
		}

		[Fact]
		public void AFusionNeedsATableAndFiveHeldItemsItsResultComesOneQualityHigherWhenDone()
		{
			using var raw = Raw.Device(_server, "crafting-rules-fusion");
			raw.Send("command", "CheatCommand", "cheatCommand", "give(knife,4)");
			// Enumerable.Repeat puts the same dictionary in all five places, which is fine since
			// it is only read.
			var five = Enumerable.Repeat(new Dictionary<string, object> { { "u", "knife" }, { "q", 0 } }, 5).ToList();
			var reply = raw.Send("command", "FuseItems", "slot", 0, "items", five);
			Assert.Null(Raw.Event(reply, "SlotFusionEvent"));   // no fusion table

			raw.Send("command", "CheatCommand", "cheatCommand", "give(xp,2000)");
			raw.Send("command", "CheatCommand", "cheatCommand", "give(gold,3000)");
			reply = raw.Send("command", "InstallModule", "module", "fusiontable", "x", 10, "y", 20, "o", 0, "useGems", false, "gemsPrediction", 0);
			// Installing the table sets fusion_max to 2.
			Assert.Equal(2, Raw.Long(reply, "UpdateModifierEvent", "fusion_max"));
			reply = raw.Send("command", "FuseItems", "slot", 0, "items", five);
			Assert.Null(Raw.Event(reply, "SlotFusionEvent"));   // four knives held
			// A refused fusion takes nothing from the inventory.
			Assert.Null(Raw.Event(reply, "InventoryChangeEvent"));
			reply = raw.Send("command", "FuseItems", "slot", 0, "items", five.Take(4).ToList());
			Assert.Null(Raw.Event(reply, "SlotFusionEvent"));   // four given

			raw.Send("command", "CheatCommand", "cheatCommand", "give(knife,1)");
			// With five knives now held, the fusion starts.
			reply = raw.Send("command", "FuseItems", "slot", 0, "items", five);
			var fusion = Raw.Event(reply, "SlotFusionEvent").Value;
			Assert.Equal(5, fusion.GetProperty("fItems").GetArrayLength());
			Assert.Equal("knife", fusion.GetProperty("uid").GetString());   // what comes out
			Assert.Equal(60000, fusion.GetProperty("end").GetInt64() - fusion.GetProperty("begin").GetInt64());   // a minute a level of the knife
			// All five knives were taken.
			Assert.Equal(0, Raw.Long(reply, "InventoryChangeEvent", "q"));
			reply = raw.Send("command", "CompleteFusion", "slot", 0);
			Assert.Null(Raw.Event(reply, "CompleteFusionEvent"));   // not done

			// One gem finishes the minute left.
			raw.Send("command", "FinishSlotCraft", "slot", 0, "gemsPrediction", 1);
			reply = raw.Send("command", "CompleteFusion", "slot", 0);
			Assert.Equal("knife", Raw.Event(reply, "CompleteFusionEvent").Value.GetProperty("uid").GetString());
			Assert.Equal(1, Raw.Long(reply, "CompleteFusionEvent", "quality"));
			// The knife of quality 1 goes into the inventory.
			Assert.Equal(1, Raw.Long(reply, "InventoryChangeEvent", "q1"));
		}

		[Fact]
		public void TheInventoryKeepsToWhatIsHeldAndOnlyBlueprintsBoughtWithFragmentsAreLearnt()
		{
			using var raw = Raw.Device(_server, "crafting-rules-inventory");
			raw.Send("command", "CraftItem", "object", "knife", "slot", 0, "useAuto", false, "useGems", false);
			raw.Send("command", "FinishSlotCraft", "slot", 0, "gemsPrediction", 1);
			raw.Send("command", "StoreItem", "slot", 0);
			var reply = raw.Send("command", "UpgradeLastStoredItem", "slot", 0, "gemsPrediction", 1);
			// The normal knife stays as it was.
			Assert.Equal(1, Raw.Long(reply, "InventoryChangeEvent", "q"));   // a normal knife: nothing to upgrade
			// 30 − 1 for the speed-up = 29; the failed upgrade charges nothing.
			Assert.Equal(29, Raw.Long(reply, "GemsChangeEvent", "gems"));

			reply = raw.Send("command", "FavoriteItem", "itemUid", "knife", "favorite", true);
			Assert.True(Raw.Event(reply, "InventoryChangeEvent").Value.GetProperty("isFav").GetBoolean());
			reply = raw.Send("command", "DisableItem", "itemUid", "knife", "disable", true, "quality", 0);
			Assert.True(Raw.Event(reply, "InventoryChangeEvent").Value.GetProperty("disQ0").GetBoolean());
			var trash = new List<Dictionary<string, string>> { new Dictionary<string, string> { { "uid", "knife" }, { "quality", "0" }, { "quantity", "5" } } };
			reply = raw.Send("command", "DeleteInventoryItems", "items", trash);
			// Deleting five when only one is held removes just that one.
			Assert.Equal(0, Raw.Long(reply, "InventoryChangeEvent", "q"));   // the one held, not five

			reply = raw.Send("command", "PurchaseBlueprint", "uid", "ironmace");
			Assert.Null(Raw.Event(reply, "UnlockNewRecipeEvent"));   // a fragment, none held
			// The fragment count stays at 0.
			Assert.Equal(0, Raw.Long(reply, "UpdateUserEvent", "bpf"));
			reply = raw.Send("command", "PurchaseBlueprint", "uid", "shortsword");
			Assert.Null(Raw.Event(reply, "UnlockNewRecipeEvent"));   // not a blueprint
		}

		/// <summary>A new player past the tutorials, in the workshop.</summary>
		Client NewPlayer(string deviceId)
		{
			var client = new Client(_server, deviceId);
			// SignIn comes before SkipTutorials, and the caller gets the client in the workshop.
			client.SignIn();
			client.SkipTutorials();
			return client;
		}

		/// <summary>Crafts the item in the first slot, finishes it with gems, collects it and waits for the screen to show that text.</summary>
		internal static void CraftNow(Client client, string item, string collected = "idleText \"Call to action craft\"")
		{
			Craft(client, "CraftingSlotControl0", item);
			// The craft must be running before the slot is clicked to open the speed-up.
			client.WaitFor("craftingTimer");
			client.Do("click CraftingSlotControl0");
			client.WaitFor("Speed up item");
			client.Do("click gemsButton");
			client.Do("click confirmButton");
			client.WaitFor("Call to action collect");
			client.Do("click CraftingSlotControl0");
			// The default text waits until the slot is idle; callers can pass the inventory count
			// instead.
			client.WaitFor(collected);
		}

		/// <summary>Opens the slot's recipes and crafts the item.</summary>
		static void Craft(Client client, string slot, string item)
		{
			client.WaitFor(slot);
			client.Do("click " + slot);
			client.WaitFor("InventoryItemCardControl_Craft_" + item);
			client.Do("click InventoryItemCardControl_Craft_" + item + "/selectionButton");
			// The workers button marks the craft view as open after the recipe was chosen.
			client.WaitFor("workers [button]");
		}

	}
}
