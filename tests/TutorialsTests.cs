/*
 * Drives a client through the tutorials against one server shared by every test in the class, each
 * test under a device id no other test uses. Most tests sign in, wait for the guide's bubble that
 * marks the workshop as settled, then act by clicks, typed lines or cheats and assert on the text
 * the screen shows. Two tests quit and sign in again under the same id to check that progress was
 * kept. The naming test skips the screens and sends raw commands from two devices.
 */
using Xunit;

namespace Tests
{
	public class TutorialsTests : IClassFixture<Server>
	{
		readonly Server _server;
		public TutorialsTests(Server server) { _server = server; }

		[Fact]
		public void ANewPlayerCraftsCollectsAndUnlocksASlotAsTheTutorialsLeadAndResumesAfterSigningInAgain()
		{
			// The first session leaves the player on the selling tutorial with a third slot
			// bought; the second session below checks that both survive signing in again.
			using (var client = new Client(_server, "tutorials-lead"))
			{
				client.SignIn();
				Assert.Contains("descriptionText \"Craft a knife\"", client.WaitFor("info_genericLeft(Clone)"));
				// Reads past the knife tutorial's two bubbles before tapping the first crafting
				// slot.
				NextBubbles(client, 2);
				client.Do("click CraftingSlotControl0");
				client.WaitFor("InventoryItemCardControl_Craft_knife");
				client.Do("click InventoryItemCardControl_Craft_knife/selectionButton");
				client.WaitFor("descriptionText \"Collect the knife\"", 90);   // once the knife is done
				NextBubbles(client, 1);
				client.Do("click CraftingSlotControl0");
				// The next tutorial gives gems of its own for the slot; they are taken back once it is unlocked.
				Assert.Contains("inventoryText \"1<", client.WaitFor("descriptionText \"Unlock a crafting slot\""));   // the tap collected the knife
				NextBubbles(client, 2);
				// This is the gem count while the tutorial's gems are held; once the slot is
				// bought the test expects 20.
				Assert.Contains("textGems \"55\"", client.Screen());
				client.Do("click CraftingSlotControl1");   // a slot changes: the locked one shows
				// A second knife goes into slot 1, then the test waits for slot 2 to appear before
				// opening its locked button.
				client.Do("click InventoryItemCardControl_Craft_knife/selectionButton");
				client.WaitFor("CraftingSlotControl2");
				client.Do("click CraftingSlotControl2/lockedButton");
				client.WaitFor("BuyWithGemsCraftSlotButton");
				client.Do("click BuyWithGemsCraftSlotButton");
				var screen = client.WaitFor("descriptionText \"Sell an item to Garreth\"");
				// The gem count is waited for on its own; the screen caught for the selling
				// tutorial is not checked for it.
				Assert.Contains("textGems \"20\"", client.WaitFor("textGems \"20\""));
				Assert.True(client.Quit());
			}
			// Signing in again with the same device id must resume at the selling tutorial and
			// still show the bought third slot.
			using (var again = new Client(_server, "tutorials-lead"))
			{
				again.SignIn();
				var screen = again.WaitFor("descriptionText \"Sell an item to Garreth\"");
				Assert.Contains("CraftingSlotControl2", screen);
				Assert.True(again.Quit());
			}
		}

		// Reads the guide's bubbles on: one click each, slower than a double click (which offers to skip them all).
		static void NextBubbles(Client client, int count)
		{
			for (int i = 0; i < count; i++)
			{
				client.WaitFor("info_genericLeft(Clone)");
				client.Do("wait 0.7");
				client.Do("click info_genericLeft(Clone)");
			}
			// A last pause keeps the caller's next click from pairing with the final bubble click
			// as a double click.
			client.Do("wait 0.7");
		}

		[Fact]
		public void ADevBuildSkipsAllTutorialsAndTheyStaySkippedAfterSigningInAgain()
		{
			using (var client = new Client(_server, "tutorials-skip"))
			{
				client.SignIn();
				Assert.Contains("descriptionText \"Craft a knife\"", client.WaitFor("info_genericLeft(Clone)"));
				// Skipping from the first bubble leaves the heroes and modules buttons and an
				// empty description, so no tutorial is left running.
				var screen = client.SkipTutorials();
				Assert.Contains("heroes [button]", screen);
				Assert.Contains("modules [button]", screen);
				Assert.Contains("descriptionText \"\"", screen);
				Assert.True(client.Quit());
			}
			using (var again = new Client(_server, "tutorials-skip"))
			{
				again.SignIn();
				var screen = again.WaitFor("workers [button]");
				// Three seconds pass so that a bubble showing late after sign-in would still be
				// caught by the check below.
				again.Do("wait 3");
				Assert.DoesNotContain("info_genericLeft", again.Screen());
				Assert.Contains("tradeHouse [button]", screen);
				Assert.True(again.Quit());
			}
		}

		[Fact]
		public void TheLevelUpPopupEndsOnTheNewLevel()
		{
			using var client = new Client(_server, "tutorials-level-up");
			client.SignIn();
			client.WaitFor("info_genericLeft(Clone)");   // the workshop is settled
			// Given at level 1, 400 xp reaches level 3, the level the popup has to end on.
			client.Cheat("give(xp,400)");
			client.WaitFor("levelUp \"LEVEL UP\"");
			client.WaitFor("playerLevel \"3\"");   // from level 1: its animation goes from the level before to this one
			Assert.True(client.Quit());
		}

		[Fact]
		public void ANameAnotherPlayerHoldsIsTakenWithATagOfItsOwn()
		{
			using var first = Raw.Device(_server, "tutorials-name-first");
			using var second = Raw.Device(_server, "tutorials-name-second");
			// The first device takes the name; the second asks for the same name with a lower-case
			// first letter.
			string held = Raw.Str(first.Send("command", "RenamePlayer", "name", "Wren"), "UpdateUserEvent", "playername");
			string taken = Raw.Str(second.Send("command", "RenamePlayer", "name", "wren"), "UpdateUserEvent", "playername");
			// The clash is found despite the case, and the second player gets the lower-case name
			// with a four-digit tag.
			Assert.Matches("^wren#\\d{4}$", taken);
			Assert.NotEqual(held, taken);
		}

		[Fact]
		public void TheDevConsoleGivesGoldGemsAndItemsAndAnUnknownCheatChangesNothing()
		{
			using var client = new Client(_server, "tutorials-cheats");
			client.SignIn();
			client.WaitFor("info_genericLeft(Clone)");   // the workshop is settled
			client.Do("click buttonCheat");
			client.WaitFor("ViewCheats(Clone)");
			client.Do("click giveGold");
			// One press of each button brings gold to 11,000 and gems to 130.
			client.WaitFor("textGold \"11,000\"");
			client.Do("click giveGems");
			client.WaitFor("textGems \"130\"");
			// A typed line runs as a cheat: two knives give an inventory count of 2.
			client.Do("type cheatLine give(knife,2)");
			client.WaitFor("inventoryText \"2<");
			// One cheat at a time: the console drops a cheat typed while the last one is unanswered.
			foreach (var cheat in new[] { "give(dragon,5)", "summon(gold)", "give(gold,-500)" })
			{
				client.Do("type cheatLine " + cheat);
				client.Do("wait 0.5");
			}
			// Of the three cheats, an unknown item, an unknown command and negative gold, only the
			// last changes anything: 11,000 − 500 = 10,500, with gems and items as they were.
			var screen = client.WaitFor("textGold \"10,500\"");
			Assert.Contains("textGems \"130\"", screen);
			Assert.Contains("inventoryText \"2<", screen);
			client.Do("click closeCheats");
			client.Do("wait 0.5");
			// Closing the console removes its view from the screen.
			Assert.DoesNotContain("ViewCheats(Clone)", client.Screen());
			Assert.True(client.Quit());
		}
	}
}
