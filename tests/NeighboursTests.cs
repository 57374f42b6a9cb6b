/*
 * Exercises the neighbours features in two ways: a scripted Client clicks through the UI and reads
 * the rendered screen text, and a Raw connection sends commands and inspects the events in each
 * reply. Tests whose assertions depend on exactly who appears in the rankings start a Server of
 * their own, while the rest share the class fixture and keep apart through distinct device ids.
 * The helpers at the end seed players (DevPlayer, CraftKnife) and reduce screen text or replies to
 * short strings (Rows, Cards, Ranks) that the assertions compare with literal lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	/// <summary>Neighbours jobs: visit a shop, a player's profile, rankings, achievements, the shopkeeper's customisation.</summary>
	public class NeighboursTests : IClassFixture<Server>
	{
		readonly Server _server;
		public NeighboursTests(Server server) { _server = server; }

		// Players are listed under their player name (a dev login's user name, tagged); a new player has 1000 gold and 30 gems.

		[Fact]
		public void TheRankingsOpenAroundThePlayerPageToTheTopAndAnEmptyRowOpensNothing()
		{
			// A server of its own, so the twelve seeded players plus this one make up the whole
			// ranking and every rank is fixed.
			using var server = new Server();
			// Seeds rk01 to rk12 with i × 100 extra gold on top of the 1000 start, i.e. 1100 to
			// 2200. Each connection is disposed at once, before the test player signs in.
			for (int i = 1; i <= 12; i++)
				using (var raw = Raw.Dev(server, "rk" + i.ToString("00"))) raw.Send("command", "CheatCommand", "cheatCommand", "give(gold," + i * 100 + ")");
			// The test player keeps the starting 1000 gold, less than all twelve, so it ranks
			// 13th.
			using var client = DevPlayer(server, "rankings-me", "rkme");
			client.Do("click buttonRankings");
			// Twelve richer players: the page around the thirteenth starts at the eighth.
			var page = client.WaitFor("nameTxt \"rkme\"");
			// Rows renders each filled row as "rank. name score", with scores abbreviated: rk05
			// has 1000 + 500 = 1500, shown as 1.5K. The next button is disabled because the
			// player's own row is the last one.
			Assert.Equal(new[] { "8. rk05 1.5K", "9. rk04 1.4K", "10. rk03 1.3K", "11. rk02 1.2K", "12. rk01 1.1K", "13. rkme 1K" }, Rows(page));
			Assert.Contains("nextButton [button, disabled]", page);

			// Going back from the page that starts at rank 8 reaches the top: rk12 leads with 1000
			// + 1200 = 2200, the page is full at ten rows, and nothing lies before it.
			client.Do("click prevButton");
			page = client.WaitFor("nameTxt \"rk12\"");
			Assert.Equal("1. rk12 2.2K", Rows(page)[0]);
			Assert.Equal(10, Rows(page).Count);
			Assert.Contains("prevButton [button, disabled]", page);

			// Forward again from that ten-row page leads to rank 11, which leaves three filled
			// rows and empty row controls after them.
			client.Do("click nextButton");
			page = client.WaitFor("rankTxt \"11.\"");
			Assert.Equal(new[] { "11. rk02 1.2K", "12. rk01 1.1K", "13. rkme 1K" }, Rows(page));
			// Clicking the tenth row control, which holds no player, must send no user-info
			// request and open no profile.
			client.Do("click rankingCtrlPrefab(Clone)/selectionButton 10");   // an empty row
			client.Do("wait 1");
			Assert.DoesNotContain("GetUserInfo", client.Log);
			Assert.DoesNotContain("shopkeeperPrefab", client.Screen());
			Assert.True(client.Quit());
		}

		[Fact]
		public void AnotherPlayersProfileShowsTheirCraftsAndVisitButOnesOwnRowOpensNothing()
		{
			// A fresh server holds only these two dev players. The crafter, with 5000 extra gold,
			// ranks first, and the test player, with 1000, ranks second.
			using var server = new Server();
			using (var bob = Raw.Dev(server, "pf-bob"))
			{
				bob.Send("command", "CheatCommand", "cheatCommand", "give(gold,5000)");
				// Two knives are crafted, finished and stored, so the profile counts 2 items
				// crafted.
				CraftKnife(bob, true);
				CraftKnife(bob, true);
			}
			using var client = DevPlayer(server, "profile-me", "pf-me");
			client.Do("click buttonRankings");
			client.WaitFor("nameTxt \"pf-me\"");
			// Row 2 is the player's own row; the log assertion below checks that clicking it
			// requests no user info for oneself.
			client.Do("click rankingCtrlPrefab(Clone)/selectionButton 2");   // one's own row
			client.Do("click rankingCtrlPrefab(Clone)/selectionButton 1");
			var profile = client.WaitFor("playerName \"pf-bob\"");
			Assert.DoesNotContain("\"GetUserInfo\",\"playername\":\"pf-me", client.Log);
			Assert.Contains("itemCrafted \"2\"", profile);
			// The crafter's connection closed when its using block ended, so last activity shows
			// as a number of seconds ago.
			Assert.Matches("lastActive \"\\d+s ago\"", profile);
			// Client.Block narrows the screen text to the member control, so the visit button is
			// looked for only on the profile.
			Assert.Contains("visitButton", Client.Block(profile, "skCityMemberControl"));
			Assert.True(client.Quit());
		}

		[Fact]
		public void APlayerVisitsAShopFromItsOwnersProfileSeesItsDoneCraftAndGoesBackToTheWorkshop()
		{
			using var server = new Server();
			using (var bob = Raw.Dev(server, "vs-bob"))
			{
				bob.Send("command", "CheatCommand", "cheatCommand", "give(gold,5000)");
				// With store false the knife stays finished in its slot, which the visitor then
				// sees as a collect prompt.
				CraftKnife(bob, false);
			}
			using var client = DevPlayer(server, "visit-me", "vs-me");
			client.Do("click buttonRankings");
			client.WaitFor("nameTxt \"vs-me\"");
			client.Do("click rankingCtrlPrefab(Clone)/selectionButton 1");
			client.WaitFor("playerName \"vs-bob\"");
			client.Do("click visitButton");
			var visit = client.WaitFor("ViewVisit(Clone)");
			Assert.Contains("ViewShopVisit(Clone)", visit);
			Assert.Contains("craftingTimer \"Call to action collect\"", Client.Block(visit, "ViewVisit(Clone)"));   // bob's knife
			Assert.DoesNotContain("ViewWorkshop(Clone)", visit);

			// Leaving the visit must restore the player's own workshop. Its own crafting slot
			// shows the idle craft prompt, not the visited shop's finished knife.
			client.Do("click ViewVisit(Clone)/exitButton");
			var workshop = client.WaitFor("ViewWorkshop(Clone)");
			Assert.DoesNotContain("ViewVisit(Clone)", workshop);
			Assert.Contains("idleText \"Call to action craft\"", Client.Block(workshop, "craftingSlotPrefab(Clone)"));   // its own slot is empty
			Assert.True(client.Quit());
		}

		[Fact]
		public void CraftingFiveItemsReachesTheFactoryAchievementWhoseGemsAreClaimedFromTheProfile()
		{
			using var client = new Client(_server, "achievements-new");
			client.SignIn();
			client.SkipTutorials();
			// The third craft unlocks the short sword recipe, and its popup has to be closed
			// before the next craft can be clicked.
			for (int i = 1; i <= 5; i++)
			{
				CraftingTests.CraftNow(client, "knife");
				if (i == 3) client.ClosePopup("RecipeUnlockPopupControl", "exitPanel");   // the short sword
			}
			client.ClosePopup("ExceptionnalCraftPopupControl", "okButton");   // a good knife
			// The gem count is read from the HUD after the crafts, so the claim can be checked as
			// a +5 difference rather than as an absolute value.
			long gems = Gems(client.Screen());
			Assert.Equal(25, gems);

			client.Do("click buttonPlayer");
			var card = Client.Block(client.WaitFor("achievementName \"Factory\""), "itemPrefab(Clone)");   // the tab opens on what is to claim, first
			Assert.Contains("achievementDescription \"Craft 5 items.\"", card);
			Assert.Contains("rewardTypeIcon [image icon_gem]", card);
			client.Do("click claimButton");
			// After the claim the Factory card moves to its next tier: 50 items minus the 5
			// crafted leaves 45, one star is lit and no claim button remains.
			card = Client.Block(client.WaitFor("Craft 50 items."), "itemPrefab(Clone)");
			Assert.Contains("achievementProgressText \"45 left\"", card);
			Assert.Contains("star1 [image enabledStar]", card);
			Assert.DoesNotContain("claimButton", card);
			// The wait gives the HUD time to show the rewarded gems before the screen is read.
			client.Do("wait 1");
			Assert.Equal(gems + 5, Gems(client.Screen()));
			Assert.True(client.Quit());
		}

		[Fact]
		public void TheShopkeeperWearsAFreeColourBuysAHatCannotAffordABeardAndLosesItsChoiceAsAWoman()
		{
			using var client = new Client(_server, "customise-new");
			client.SignIn();
			client.SkipTutorials();
			client.Cheat("give(xp,1000)");   // level 4: 45 gems
			client.ClosePopup("PlayerLevelUpPopupControl", "exitButton");

			client.Do("click buttonPlayer");
			client.WaitFor("avatarTabButton");
			client.Do("click avatarTabButton");
			// Cards reads the contextText of the avatar tab's cards in screen order. The first two
			// skin colours start as worn and owned.
			Assert.Equal(new[] { "Customization equiped", "Customization owned" }, Cards(client.WaitFor("icon_skin_color")).Take(2));
			client.Do("click itemPrefab(Clone)/selectionButton 2");   // the tan skin, free
			client.Do("wait 0.5");
			Assert.Equal(new[] { "Customization owned", "Customization equiped" }, Cards(client.Screen()).Take(2));

			client.Do("click hatButton");
			// The hat tab shows a single priced card at 15 gems; buying it leaves 45 − 15 = 30.
			Assert.Equal(new[] { "15" }, Cards(client.WaitFor("itemImage [image hat_feather]")));   // the wizard's hat needs level 5
			client.Do("click itemPrefab(Clone)/selectionButton 1");
			client.Do("click buyButton");
			client.Do("click confirmButton");
			client.WaitFor("textGems \"30\"");
			Assert.Equal(new[] { "Customization equiped" }, Cards(client.Screen()));

			// Removing 25 gems leaves 5, which covers the first eyewear card at 5 gems but not the
			// second at 10.
			client.Cheat("give(gems,-25)");
			client.WaitFor("textGems \"5\"");
			client.Do("click eyewearsButton");
			Assert.Equal(new[] { "5", "10" }, Cards(client.WaitFor("itemImage [image face_beard]")));
			client.Do("click itemPrefab(Clone)/selectionButton 2");
			client.Do("click buyButton");
			client.WaitFor("Not enough gems");
			client.Do("click AlertPopupPrefab(Clone)/exitButton");

			// Switching to female removes the 10-gem beard card from the list, and no gems are
			// spent.
			client.Do("click femaleButton");
			client.Do("wait 1");
			Assert.Equal(new[] { "5" }, Cards(client.Screen()));   // a beard is for men
			Assert.Contains("textGems \"5\"", client.Screen());
			Assert.True(client.Quit());
		}

		[Fact]
		public void AchievementTotalsFollowTheStateAndARewardIsClaimedOnceReachedAndOnlyOnce()
		{
			using var raw = Raw.Device(_server, "achievements-rules");
			// A claim before the goal is reached produces no claim event.
			Assert.Null(Raw.Event(raw.Send("command", "ClaimReward", "uid", "factory01"), "AchievementClaimRewardEvent"));   // not reached
			for (int i = 1; i <= 4; i++)
			{
				// Each stored knife raises the factory total by one. Through the fourth no unlock
				// event arrives, since the goal is five.
				var stored = CraftKnife(raw, true);
				Assert.Equal(i, Raw.Long(stored, "AchievementUpdateEvent", "factory"));
				Assert.Null(Raw.Event(stored, "AchievementUnlockedEvent"));
			}
			// A flag change touches no achievement stat, so the reply carries no update event;
			// totals are sent only when they change.
			Assert.Null(Raw.Event(raw.Send("command", "SetFlag", "flag", 3, "value", true), "AchievementUpdateEvent"));   // nothing changed
			var fifth = CraftKnife(raw, true);
			Assert.Equal("factory01", Raw.Event(fifth, "AchievementUnlockedEvent").Value.GetProperty("uid").GetString());
			Assert.False(Raw.Event(fifth, "AchievementUnlockedEvent").Value.GetProperty("claimed").GetBoolean());

			// Giving 0 gems changes nothing, but its GemsChangeEvent reports the current balance,
			// which serves as the baseline for the reward.
			long gems = Raw.Long(raw.Send("command", "CheatCommand", "cheatCommand", "give(gems,0)"), "GemsChangeEvent", "gems");
			var claim = raw.Send("command", "ClaimReward", "uid", "factory01");
			Assert.True(Raw.Event(claim, "AchievementClaimRewardEvent").Value.GetProperty("claimed").GetBoolean());
			Assert.Equal(gems + 5, Raw.Long(claim, "GemsChangeEvent", "gems"));
			// A second claim of the same reward is answered with an empty event array.
			Assert.Equal(0, raw.Send("command", "ClaimReward", "uid", "factory01").GetArrayLength());   // claimed already
		}

		[Fact]
		public void ACustomisationCostsDoubleBelowItsLevelFitsOneGenderAndAGenderChangeSwapsWhatNoLongerFits()
		{
			using var raw = Raw.Device(_server, "customise-rules");
			var hat = new object[] { "command", "EquipShopkeeperCustomization", "uid", "hat_feather" };
			// Without gems the hat, locked at the player's level, is refused with an empty reply.
			Assert.Equal(0, raw.Send(hat.Concat(new object[] { "useGems", false, "gemsPrediction", 0 }).ToArray()).GetArrayLength());   // locked
			// Below its level the hat's gem price doubles to 30, so a prediction of 15 is refused.
			// The purchase with 30 spends all 30 starting gems.
			Assert.Equal(0, raw.Send(hat.Concat(new object[] { "useGems", true, "gemsPrediction", 15 }).ToArray()).GetArrayLength());   // level 3: 30 at level 1
			var bought = raw.Send(hat.Concat(new object[] { "useGems", true, "gemsPrediction", 30 }).ToArray());
			Assert.Equal("hat_feather", Raw.Str(bought, "ShopkeeperUpdateEvent", "hat"));
			Assert.Equal(0, Raw.Long(bought, "GemsChangeEvent", "gems"));
			// Long hair is refused while the shopkeeper is male.
			Assert.Equal(0, raw.Send("command", "EquipShopkeeperCustomization", "uid", "hair_long", "useGems", false, "gemsPrediction", 0).GetArrayLength());   // a woman's

			// The gender change swaps the hair for one that fits a woman and keeps the hat, which
			// fits both.
			var woman = raw.Send("command", "ChangeShopkeeperGender");
			Assert.Equal("f", Raw.Str(woman, "ShopkeeperUpdateEvent", "gender"));
			Assert.Equal("hair_long", Raw.Str(woman, "ShopkeeperUpdateEvent", "hair"));
			Assert.Equal("hat_feather", Raw.Str(woman, "ShopkeeperUpdateEvent", "hat"));
			Assert.Equal(0, raw.Send("command", "EquipShopkeeperCustomization", "uid", "hair_short", "useGems", false, "gemsPrediction", 0).GetArrayLength());

			Assert.Null(Raw.Str(raw.Send("command", "UnequipShopkeeperCustomization", "family", "hat"), "ShopkeeperUpdateEvent", "hat"));
			// Once owned, the hat can be worn again without gems, and the reply carries no gem
			// change.
			var again = raw.Send(hat.Concat(new object[] { "useGems", false, "gemsPrediction", 0 }).ToArray());   // bought once, worn for free
			Assert.Equal("hat_feather", Raw.Str(again, "ShopkeeperUpdateEvent", "hat"));
			Assert.Null(Raw.Event(again, "GemsChangeEvent"));
		}

		[Fact]
		public void RankingsListNamedPlayersByScoreThenNameAndUnknownOrOwnNamesAreNeitherLookedUpNorVisited()
		{
			using var server = new Server();
			// A device player without a dev login gets far more gold yet never appears below,
			// because only named players are ranked.
			using (var anonymous = Raw.Device(server, "rules-anonymous")) anonymous.Send("command", "CheatCommand", "cheatCommand", "give(gold,99000)");
			// rr-b and rr-c tie at 1100 and are listed by name, b before c.
			using (var b = Raw.Dev(server, "rr-b")) b.Send("command", "CheatCommand", "cheatCommand", "give(gold,100)");
			using (var c = Raw.Dev(server, "rr-c")) c.Send("command", "CheatCommand", "cheatCommand", "give(gold,100)");
			using var a = Raw.Dev(server, "rr-a");
			a.Send("command", "CheatCommand", "cheatCommand", "give(gold,300)");

			var reply = a.Send("command", "GetRankings", "ranking", "Rankings:Users:Richest", "rank", 0, "nearby", true);
			Assert.Equal(new[] { "1 rr-a 1300", "2 rr-b 1100", "3 rr-c 1100" }, Ranks(reply));
			// A start rank of 3 begins the list at the third player; a start of 4 lies past the
			// end and yields no rows.
			Assert.Equal(new[] { "3 rr-c 1100" }, Ranks(a.Send("command", "GetRankings", "ranking", "Rankings:Users:Richest", "rank", 3, "nearby", true)));
			Assert.Empty(Ranks(a.Send("command", "GetRankings", "ranking", "Rankings:Users:Richest", "rank", 4, "nearby", true)));
			Assert.False(Raw.Event(a.Send("command", "GetRankings", "ranking", "Rankings:Users:Nobody", "rank", 0, "nearby", true), "GetRankingsEvent").Value.TryGetProperty("ranks", out _));

			// The raw names are kept with any tag after '#', so the lookups below use the exact
			// listed names.
			var names = Raw.Data(reply, "GetRankingsEvent").GetProperty("ranks").EnumerateArray().Select(r => r.GetProperty("name").GetString()).ToList();
			// The lookup by the upper-cased name still finds the player and answers with the name
			// as listed, so name matching ignores case.
			var info = Raw.Event(a.Send("command", "GetUserInfo", "playername", names[1].ToUpperInvariant()), "GetUserInfoEvent").Value;
			Assert.Equal(names[1], info.GetProperty("playername").GetString());
			Assert.True(DateTime.Parse(info.GetProperty("signout").GetString()) >= DateTime.Parse(info.GetProperty("signin").GetString()));   // signed out
			Assert.False(string.IsNullOrEmpty(info.GetProperty("_id").GetString()));
			// An unknown name yields an event without an _id.
			Assert.False(Raw.Event(a.Send("command", "GetUserInfo", "playername", "nobody"), "GetUserInfoEvent").Value.TryGetProperty("_id", out _));

			// The visit payload carries the player's name but a null deviceId.
			var visit = Raw.Event(a.Send("command", "VisitUser", "playername", names[2]), "UpdateVisitingUser").Value;
			Assert.Equal("rr-c", visit.GetProperty("name").GetString());
			Assert.Equal(JsonValueKind.Null, visit.GetProperty("deviceId").ValueKind);
			Assert.Equal(0, a.Send("command", "VisitUser", "playername", "nobody").GetArrayLength());
			// names[0] is rr-a, the caller itself, so visiting one's own name yields an empty
			// reply, just as an unknown name does.
			Assert.Equal(0, a.Send("command", "VisitUser", "playername", names[0]).GetArrayLength());
		}

		[Fact]
		public void PlayTimeCountsWhileSignedInAndReachesItsAchievement()
		{
			// A player an hour of play but two seconds old, from the server's readable state file.
			using var server = Server.Of("{\"Players\":[{\"Id\":\"played\",\"DeviceId\":\"playtime-seed\",\"AchStats\":{\"timePlayed\":3598000},\"AchStatsSent\":{\"timePlayed\":3598000}}],\"Cities\":[]}");
			// The seeded player has 3,598,000 ms played, two seconds short of the 3,600,000 the
			// first play-time achievement needs.
			using var raw = Raw.Device(server, "playtime-seed");
			// Playing while signed in pushes the total past the hour, and the test waits for the
			// server's pushed unlock rather than for a reply.
			var pushed = raw.ReadPush(e => e.GetProperty("event").GetString() == "AchievementUnlockedEvent", 10);
			Assert.Equal("timePlayed01", Raw.Str(pushed, "AchievementUnlockedEvent", "uid"));
			// The range allows up to five seconds of play beyond the hour before the push is read.
			Assert.InRange(Raw.Long(pushed, "AchievementUpdateEvent", "timePlayed"), 3600000, 3605000);
		}

		// ---------------------------------------------------------------------------------------

		/// <summary>A player signed in with a dev login (listed under that name), past the tutorials, in the workshop.</summary>
		static Client DevPlayer(Server server, string deviceId, string user)
		{
			var client = new Client(server, deviceId);
			client.DevSignIn(user);
			client.SkipTutorials();
			return client;
		}

		/// <summary>Crafts a knife in slot 0 and finishes it with a gem; stores it when asked. The last answer.</summary>
		static JsonElement CraftKnife(Raw raw, bool store)
		{
			raw.Send("command", "CraftItem", "object", "knife", "slot", 0, "useAuto", false, "useGems", false);
			var finished = raw.Send("command", "FinishSlotCraft", "slot", 0, "gemsPrediction", 1);
			// The stored reply is returned when storing, since that reply carries the achievement
			// update and unlock events.
			return store ? raw.Send("command", "StoreItem", "slot", 0) : finished;
		}

		/// <summary>
		/// Commas are stripped before parsing, so "1,025" reads as 1025.
		/// </summary>
		static long Gems(string screen) { return long.Parse(Regex.Match(screen, "textGems \"([\\d,]+)\"").Groups[1].Value.Replace(",", "")); }

		/// <summary>The filled rows of the rankings: "rank. name score".</summary>
		static List<string> Rows(string screen)
		{
			// The regex expects scoreTxt, rankTxt and nameTxt in that order within each row.
			// rankTxt must hold at least one character, so empty rows do not match.
			return Regex.Matches(screen, "rankingCtrlPrefab\\(Clone\\)\\s+scoreTxt \"([^\"]*)\"\\s+rankTxt \"([^\"]+)\"\\s+nameTxt \"([^\"]*)\"")
				.Select(m => m.Groups[2].Value + " " + m.Groups[3].Value + " " + m.Groups[1].Value).ToList();
		}

		/// <summary>What the customisation cards of the avatar tab say: owned, worn or their price.</summary>
		static List<string> Cards(string screen)
		{
			return Regex.Matches(Client.Block(screen, "avatarTab"), "contextText \"([^\"]*)\"").Select(m => m.Groups[1].Value).ToList();
		}

		static List<string> Ranks(JsonElement reply)
		{
			// The name is cut at '#', so a tagged name reduces to its plain part, and the score
			// stays a raw integer.
			return Raw.Event(reply, "GetRankingsEvent").Value.GetProperty("ranks").EnumerateArray()
				.Select(r => r.GetProperty("rank").GetInt64() + " " + r.GetProperty("name").GetString().Split('#')[0] + " " + r.GetProperty("score").GetInt64()).ToList();
		}

	}
}
