/*
 * Drives the city features end to end in two ways. The UI tests sign a Client in against a Server
 * built from the seed file and step through screens by clicking named elements and waiting for
 * their text. The rule tests open raw device connections with Raw.Device or Raw.Dev, send commands
 * directly and read the events each reply carries. SignedIn gives a dev-signed player; ToTheCity
 * levels it up and repairs the town hall before GoToTheCity, while Join and Invite wrap the finder
 * and members dialogs. Every test builds its own Server with Seeded or Server.Of, so cities,
 * votes, cooldowns and investments never carry over from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	/// <summary>
	/// City jobs: find, create and join a city, invitations, investments and top investors, the mayor's
	/// election, kicks and settings. Each test starts a server from the stand-in's seed (stubs/GameServer/seed.json):
	/// Rivermoor (Aldric, level 7, its mayor, and Brenna, level 4; 1,800 gold in its town hall, 750 in its iron
	/// mine), Greenhollow (Dara, level 3, no vote; 400 in its iron mine), Stonegate (from level 10).
	/// </summary>
	public class CityTests
	{
		[Fact]
		public void ANewPlayerFindsAndJoinsACityThenFoundsOneOfItsOwn()
		{
			// The server is disposed when the test ends, after both client blocks below have
			// closed.
			using var server = Seeded();
			// The client is scoped to a block so it quits and disconnects before the same device
			// id signs in again below.
			using (var client = SignedIn(server, "city-find", "Hana"))
			{
				ToTheCity(client);
				client.Do("click cityFinder");
				var finder = client.WaitFor("cityName \"Rivermoor\"");
				Assert.Contains("cityName \"Greenhollow\"", finder);
				// Asserting on the whole finder screen proves the level-gated city is left out of
				// the list, not merely scrolled away.
				Assert.DoesNotContain("Stonegate", finder);                   // from level 10
				Assert.Contains("cityMembers \"Members: 2/10\"", finder);
				client.Do("click joinButton 2");                               // the closest to the player's level first: Greenhollow
				client.Do("click positiveButton");
				// Waiting for the city's name on the improvement panel confirms the join landed
				// before the finder is reopened.
				client.WaitFor("improvementName \"Rivermoor\"");
				client.Do("click cityFinder");
				// The create attempt right after joining is what triggers the cooldown warning
				// waited for next.
				client.Do("click createButton");                               // just joined: the cooldown
				client.WaitFor("Warning join cooldown");
				Assert.True(client.Quit());
			}
			// Same device id and user as the first block, so this is the same player on a second
			// visit, still a member of Rivermoor.
			using (var again = SignedIn(server, "city-find", "Hana"))        // the cooldown came from an unnamed city: none
			{
				GoToTheCity(again);
				again.WaitFor("improvementName \"Rivermoor\"");
				again.Do("click cityFinder");
				again.Do("click createButton");
				again.WaitFor("Create city title");
				again.Do("type inputField East");
				Assert.Contains("positiveButton [button, disabled]", again.Screen());   // 6 to 20 characters
				// Only the case differs from the seeded name, yet the server still answers that
				// the name is taken.
				again.Do("type inputField rivermoor");
				again.Do("click positiveButton");
				again.WaitFor("City name already taken");
				again.Do("click cityFinder");
				again.Do("click createButton");
				again.Do("type inputField Eastwatch");
				again.Do("click positiveButton");
				again.WaitFor("improvementName \"Eastwatch\"");
				again.Do("click cityMembers");
				// Opening the members view of the new city shows its founder alone of ten places.
				Assert.Contains("descText2 \"1/10\"", again.WaitFor("topText \"Eastwatch\""));
				Assert.True(again.Quit());
			}
		}

		[Fact]
		public void AMemberInvitesAPlayerWhoRefusesThenAccepts()
		{
			// Gwen signs in first and reaches the city before the host, so she is already
			// connected when the invitation arrives.
			using var server = Seeded();
			using var gwen = SignedIn(server, "city-invitee", "Gwen");
			ToTheCity(gwen);
			using var host = SignedIn(server, "city-host", "Hana");
			ToTheCity(host);
			Join(host, 2, "Rivermoor");
			host.Do("click cityMembers");
			var cards = host.WaitFor("Call to action invite");
			// The regex picks each card's status sprite in screen order, and Take(3) keeps the
			// three occupied cards: the two seeded members, who never connect, and the online
			// host.
			Assert.Equal(new[] { "offlineSprite", "offlineSprite", "onlineSprite" }, Regex.Matches(cards, @"statusImage \[image (\w+)\]").Select(m => m.Groups[1].Value).Take(3));   // the host signed in for the first time
			// Card 4 is the first free place after the three members, and the made-up name is
			// refused with an invalid-invite error.
			Invite(host, 4, "Nobody");                                          // Aldric, Brenna, the host, then the free places
			host.WaitFor("Error city invite invalid");
			// The generated tag of the form gwen#digits is read from Gwen's own client log,
			// because that is the name other players must type.
			string name = Regex.Match(gwen.Log, "\"playername\":\"(gwen#\\d+)\"").Groups[1].Value;   // as she would tell it
			// Card 5 is used because Invite needs a card that has not been selected yet.
			Invite(host, 5, name);
			gwen.Do("click invites");
			gwen.WaitFor("cityName \"Rivermoor\"");
			gwen.Do("click refuseButton");
			gwen.WaitFor("No invites");
			// The upper-cased tag still reaches Gwen, so player names are matched without regard
			// to case.
			Invite(host, 6, name.ToUpperInvariant());
			gwen.WaitFor("cityName \"Rivermoor\"");
			gwen.Do("click acceptButton");
			gwen.Do("click positiveButton");
			gwen.WaitFor("improvementName \"Rivermoor\"");
			host.WaitFor("playerName \"Gwen\"");
			// Four of ten: the two seeded members, the host and Gwen.
			Assert.Contains("descText2 \"4/10\"", host.Screen());
			Assert.True(gwen.Quit());
			Assert.True(host.Quit());
		}

		[Fact]
		public void APlayerInvestsInTheIronMineWithGoldAndGemsAndSeesItsCitysTopInvestors()
		{
			using var server = Seeded();
			using var client = SignedIn(server, "city-invest", "Ivo");
			ToTheCity(client);                                                 // 500 gold left, 35 gems
			client.Do("click building_ironmine");
			// The mine reads 0 in the player's own unnamed city, and the next line shows it as
			// inactive.
			client.WaitFor("progressText \"0 <color=#DDDDDD>/ 2,500\"");
			Assert.Contains("buildingActiveText \"Building inactive\"", client.Screen());
			client.Do("click investmentGoldButton");                          // the least: a tenth of the level
			// 250 is a tenth of the 2,500 level, and the investment switches the building to
			// active.
			Assert.Contains("buildingActiveText \"Building active\"", client.WaitFor("progressText \"250 <color=#DDDDDD>/ 2,500\""));   // boosted for an hour
			// 500 − 250 = 250 gold left.
			client.WaitFor("textGold \"250\"");
			client.Do("click investGemsButton");
			// Setting the slider to 1,000 prices the gem investment shown on the button.
			client.Do("type investmentSlider 1000");
			Assert.Matches("investmentGemsButton \\[button\\]\\s+buttonText \"10\"", client.Screen());   // the invest curve's price
			client.Do("click investmentGemsButton");
			client.Do("click confirmButton");
			// 250 + 1,000 = 1,250 invested.
			client.WaitFor("progressText \"1,250 <color=#DDDDDD>/ 2,500\"");
			// 35 − 10 = 25 gems.
			client.WaitFor("textGems \"25\"");
			client.Do("click investGoldButton");
			client.Do("type investmentSlider 1250");
			// The 1,250 asked for is more than the 250 gold held, so the button stays disabled.
			Assert.Contains("investmentGoldButton [button, disabled]", client.Screen());   // 250 gold only
			client.Do("click exitButton");
			// Card 2 is Rivermoor; the player's 1,250 moves with them into the city.
			Join(client, 2, "Rivermoor");                                      // the investments go along
			client.Do("click building_ironmine");
			// 750 seeded in Rivermoor's mine + 1,250 brought along = 2,000.
			client.WaitFor("progressText \"2,000 <color=#DDDDDD>/ 2,500\"");
			client.Do("click buildingTopInvestorsButton");
			// The wait is on the last expected investor, so the whole list has rendered before the
			// pattern is matched.
			var top = client.WaitFor("username \"Brenna\"");
			// 1,250 shows as 1.2K and ranks first; Aldric's 600 comes second.
			Assert.Matches("rank \"1. \"\\s+username \"Ivo\"\\s+amount \"1.2K\"\\s+investorPrefab\\(Clone\\)\\s+rank \"2. \"\\s+username \"Aldric\"\\s+amount \"600\"", top);
			Assert.True(client.Quit());
		}

		[Fact]
		public void APlayerVotesForThemselfAndAsMayorPutsAMemberOutAndSetsTheMinimumLevel()
		{
			using var server = Seeded();
			using var client = SignedIn(server, "city-mayor", "Mara");
			ToTheCity(client);
			// Card 1 is Greenhollow. Its only member has no vote, so the city has no mayor yet.
			Join(client, 1, "Greenhollow");                                    // Dara, no vote
			client.Do("click building_ironmine");
			// Dara's seeded 400 shows in the mine once the player has joined.
			client.WaitFor("progressText \"400 <color=#DDDDDD>/ 2,500\"");
			client.Do("click exitButton");
			client.Do("click cityMembers");
			client.WaitFor("playerName \"Dara\"");
			// Selects card 1, Dara's.
			client.Do("click itemPrefab(Clone)/selectionButton 1");
			// Waiting for the next-member arrow ensures the card's buttons have rendered before
			// asserting on them.
			var dara = client.WaitFor("nextCityMember [button]");
			Assert.DoesNotContain("kickButton", dara);                         // no mayor yet
			Assert.DoesNotContain("inviteButton", dara);                       // a fellow member
			client.Do("click nextCityMember");                                // the player's own card
			client.Do("click voteButton");
			// The player's own vote is the only one cast, so it alone makes them mayor.
			client.WaitFor("vote \"1\"");
			client.Do("click prevCityMember");
			// Back on Dara's card, the kick button appears now that a mayor exists.
			client.WaitFor("kickButton");
			client.Do("click kickButton");
			client.Do("click positiveButton");
			client.WaitFor("descText2 \"1/10\"");                               // Dara is out, and her 400 gold with her
			client.Do("click exitButton");
			client.Do("click building_ironmine");
			// The mine falls from 400 to 0 once Dara is kicked.
			client.WaitFor("progressText \"0 <color=#DDDDDD>/ 2,500\"");
			client.Do("click exitButton");
			client.Do("click buttonPlayer");
			client.Do("click mayorTabButton");
			client.WaitFor("cityName \"Greenhollow\"");
			client.Do("click minusButton");                                    // not below 1
			client.Do("click addButton");
			client.Do("click addButton");
			// Starting from 1, the minus press stays at 1 and two adds give 3.
			Assert.Contains("minPlayerLevelText \"3\"", client.Screen());
			client.Do("click exitButton");                                     // sent as the window closes
			// The pause gives the command, sent only as the window closes, time to reach both
			// logs.
			client.Do("wait 1");
			Assert.Contains("\"command\":\"SetCityMinLevel\",\"minLevel\":3", client.Log);
			// The server log shows the command was answered with an UpdateCityEvent.
			Assert.Contains("SetCityMinLevel -> [UpdateCityEvent]", server.Log);
			Assert.True(client.Quit());
		}

		// ---------------------------------------------------------------------------------------
		// The rules the jobs rest on, straight to the server.

		[Fact]
		public void JoiningNeedsAPublicCityTheLevelAPlaceAndNoCooldownAndANameOfItsOwn()
		{
			using var server = Seeded();
			using var ws = Raw.Device(server, "city-rules-join");
			// GetCities returns the candidate cities; only their names are kept for comparison.
			var candidates = Raw.Data(ws.Send("command", "GetCities"), "GetCitiesEvent").GetProperty("candidates").EnumerateArray().Select(c => c.GetProperty("name").GetString()).ToList();
			Assert.Equal(new[] { "Greenhollow", "Rivermoor" }, candidates);
			// Asking for Stonegate directly, even though it is not listed, is refused on level.
			Assert.Equal("city_level_too_low", Error(ws.Send("command", "JoinCity", "cityId", "city-stonegate")));
			Assert.Equal("city_not_found", Error(ws.Send("command", "JoinCity", "cityId", "nowhere")));
			var joined = ws.Send("command", "JoinCity", "cityId", "city-rivermoor");
			// Three members: the two seeded ones and this device.
			Assert.Equal(3, Raw.Data(joined, "UpdateCityEvent").GetProperty("members").GetArrayLength());
			Assert.Equal("city_already_member", Error(ws.Send("command", "JoinCity", "cityId", "city-rivermoor")));
			// A padded, upper-cased name still clashes, so names are trimmed and compared without
			// case.
			Assert.Equal("taken", Raw.Data(ws.Send("command", "CreateCity", "cityName", " RIVERMOOR "), "NameCityEvent").GetProperty("message").GetString());
			// Three characters is under the length limit.
			Assert.Equal("length", Raw.Data(ws.Send("command", "CreateCity", "cityName", "Abc"), "NameCityEvent").GetProperty("message").GetString());
			var created = ws.Send("command", "CreateCity", "cityName", "Eastwatch");
			Assert.Equal("success", Raw.Data(created, "NameCityEvent").GetProperty("message").GetString());
			// A new city starts at minimum level 1, so it is public and listed to others.
			Assert.Equal(1, Raw.Data(created, "UpdateCityEvent").GetProperty("mLvl").GetInt64());
			// The founder's vote goes to the founder, the only member.
			Assert.Equal(Raw.Data(created, "UpdateCityEvent").GetProperty("members")[0].GetProperty("id").GetString(), Raw.Data(created, "VoteUpdateEvent").GetProperty("vote").GetString());
			Assert.Equal("city_join_cooldown", Error(ws.Send("command", "JoinCity", "cityId", "city-greenhollow")));   // Rivermoor was left
			using var other = Raw.Device(server, "city-rules-join2");
			// A second device sees the new city in its list, confirming it is public.
			Assert.Contains("Eastwatch", Raw.Data(other.Send("command", "GetCities"), "GetCitiesEvent").GetProperty("candidates").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
		}

		[Fact]
		public void AnInvestmentIsPricedByTheCurveBuildsTheLevelItReachesAndBoostsTheBuilding()
		{
			using var server = Seeded();
			using var ws = Raw.Device(server, "city-rules-invest");
			Assert.Null(Raw.Event(ws.Send("command", "CityInvestment", "improvement", "ironmine01", "amount", 100, "useGems", false, "gemsPrediction", 0), "CityInvestmentEvent"));   // built: free
			Assert.Null(Raw.Event(ws.Send("command", "CityInvestment", "improvement", "tannery01", "amount", 100, "useGems", false, "gemsPrediction", 0), "CityInvestmentEvent"));   // its town hall isn't
			// The price of 500 is 5 gems, so a prediction of 4 is refused outright.
			Assert.Null(Raw.Event(ws.Send("command", "CityInvestment", "improvement", "ironmine02", "amount", 500, "useGems", true, "gemsPrediction", 4), "CityInvestmentEvent"));   // 5 gems
			// 5,000 is more than the 1,000 gold held.
			Assert.Null(Raw.Event(ws.Send("command", "CityInvestment", "improvement", "ironmine02", "amount", 5000, "useGems", false, "gemsPrediction", 0), "CityInvestmentEvent")); // 1,000 gold
			// With the prediction matching the price, 5 gems are paid: 30 − 5 = 25.
			var paid = ws.Send("command", "CityInvestment", "improvement", "ironmine02", "amount", 500, "useGems", true, "gemsPrediction", 5);
			Assert.Equal(25, Raw.Data(paid, "GemsChangeEvent").GetProperty("gems").GetInt64());
			var boost = Raw.Data(paid, "UpdateCityEvent").GetProperty("boost")[0];
			Assert.Equal("ironmine", boost.GetProperty("uid").GetString());
			// The range leaves room for the seconds that pass between the boost starting and the
			// check.
			Assert.InRange(boost.GetProperty("secondsCompletedIn").GetInt64(), 3590, 3600);
			Assert.Equal(5 + 2, Raw.Data(paid, "UpdateModifierEvent").GetProperty("iron_rate").GetInt64());   // the mine's own, and its boost
			// 500 + 2,000 reaches the 2,500 level, priced at 16 gems.
			var built = ws.Send("command", "CityInvestment", "improvement", "ironmine02", "amount", 2000, "useGems", true, "gemsPrediction", 16);
			var modifier = Raw.Data(built, "UpdateModifierEvent");
			Assert.Contains("ironmine02", modifier.GetProperty("improvements").EnumerateArray().Select(x => x.GetString()));
			Assert.Equal(5 + 10 + 4, modifier.GetProperty("iron_rate").GetInt64());
			// The mine's investment stands at the full 2,500.
			Assert.Equal(2500, modifier.GetProperty("investments").GetProperty("ironmine").GetProperty("amount").GetInt64());
			// A zero amount is refused.
			Assert.Null(Raw.Event(ws.Send("command", "CityInvestment", "improvement", "ironmine02", "amount", 0, "useGems", false, "gemsPrediction", 0), "CityInvestmentEvent"));
			// 25 − 16 = 9 gems, then one more for 10 gold's worth leaves 8.
			Assert.Equal(8, Raw.Data(ws.Send("command", "CityInvestment", "improvement", "ironmine02", "amount", 10, "useGems", true, "gemsPrediction", 1), "GemsChangeEvent")
				.GetProperty("gems").GetInt64());   // the top level: still offered (a boost)
			// Paid in gold, so the town hall's effect is checked through xp rather than gems.
			var townhall = ws.Send("command", "CityInvestment", "improvement", "townhall02", "amount", 200, "useGems", false, "gemsPrediction", 0);
			Assert.Equal(21, Raw.Data(townhall, "XpChangeEvent").GetProperty("xp").GetInt64());   // the town hall's instant 20 xp, and its boost's 5% more
		}

		[Fact]
		public void ABoostEndsOnTimeAndItsMembersModifiersLoseIt()
		{
			// The seed is parsed as a mutable JsonNode so one field can be rewritten before the
			// server starts.
			var seed = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Repo.Root, "stubs", "GameServer", "seed.json")));
			// Greenhollow's iron mine gets a boost that ends three seconds from now, in Unix
			// milliseconds.
			seed["Cities"].AsArray().First(c => (string)c["Name"] == "Greenhollow")["Boosts"] = new System.Text.Json.Nodes.JsonObject { ["ironmine"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3000 };
			using var server = Server.Of(seed.ToJsonString());
			using var ws = Raw.Device(server, "city-rules-boost");
			var joined = ws.Send("command", "JoinCity", "cityId", "city-greenhollow");
			Assert.Equal(5 + 2, Raw.Data(joined, "UpdateModifierEvent").GetProperty("iron_rate").GetInt64());   // Dara's boosted mine
			// ReadPush waits for the unprompted event the server sends when the boost runs out;
			// the city update comes with it.
			var ended = ws.ReadPush("UpdateFullModifierEvent", 10);
			Assert.Equal(0, Raw.Data(ended, "UpdateCityEvent").GetProperty("boost").GetArrayLength());
			Assert.Equal(5, Raw.Data(ended, "UpdateFullModifierEvent").GetProperty("iron_rate").GetInt64());
		}

		[Fact]
		public void OnlyTheMayorPutsOutOrSetsTheLevelAndAMemberPutOutTakesTheirInvestmentsAlong()
		{
			using var server = Seeded();
			using var mayor = Raw.Device(server, "city-rules-mayor");
			using var member = Raw.Device(server, "city-rules-member");
			// MemberId takes the last member listed, which is the device that just joined.
			string mayorId = MemberId(mayor.Send("command", "JoinCity", "cityId", "city-greenhollow"));
			// The 300 is invested while the member is still alone in their own unnamed city, so it
			// moves with them on joining.
			member.Send("command", "CityInvestment", "improvement", "ironmine02", "amount", 300, "useGems", false, "gemsPrediction", 0);
			string memberId = MemberId(member.Send("command", "JoinCity", "cityId", "city-greenhollow"));
			// Seeded Dara has no vote and nobody has voted yet, so there is no mayor to kick
			// anyone.
			Assert.Equal("city_kick_not_mayor", Error(mayor.Send("command", "KickCityMember", "memberId", "seed-dara")));   // no votes: no mayor
			Assert.Null(Raw.Event(mayor.Send("command", "VoteForMayor", "memberId", "seed-aldric"), "VoteUpdateEvent"));               // not a member
			mayor.Send("command", "VoteForMayor", "memberId", mayorId);
			// One vote each: with a tie nobody becomes mayor.
			member.Send("command", "VoteForMayor", "memberId", memberId);                                                       // a tie: no mayor
			Assert.Equal("city_kick_not_mayor", Error(mayor.Send("command", "KickCityMember", "memberId", "seed-dara")));
			// The member switches their vote, giving the mayor two of two votes.
			member.Send("command", "VoteForMayor", "memberId", mayorId);
			Assert.Equal("city_kick_not_mayor", Error(member.Send("command", "KickCityMember", "memberId", mayorId)));
			Assert.Equal(1, Raw.Data(member.Send("command", "SetCityMinLevel", "minLevel", 5), "UpdateCityEvent").GetProperty("mLvl").GetInt64());    // not the mayor's: stays
			// 41 is refused and the level stays at 1.
			Assert.Equal(1, Raw.Data(mayor.Send("command", "SetCityMinLevel", "minLevel", 41), "UpdateCityEvent").GetProperty("mLvl").GetInt64());
			// Zero is accepted and makes the city private.
			Assert.Equal(0, Raw.Data(mayor.Send("command", "SetCityMinLevel", "minLevel", 0), "UpdateCityEvent").GetProperty("mLvl").GetInt64());     // private
			// The mayor cannot kick themselves.
			Assert.Equal("city_kick_invalid_member", Error(mayor.Send("command", "KickCityMember", "memberId", mayorId)));
			var kicked = mayor.Send("command", "KickCityMember", "memberId", memberId);
			// Two remain: Dara and the mayor.
			Assert.Equal(2, Raw.Data(kicked, "UpdateCityEvent").GetProperty("members").GetArrayLength());
			// The mine drops back to Dara's 400 once the kicked member's 300 leaves with them.
			Assert.Equal(400, Raw.Data(kicked, "UpdateModifierEvent").GetProperty("investments").GetProperty("ironmine").GetProperty("amount").GetInt64());   // Dara's
			// The kicked member learns of it through a push, not through a reply to their own
			// command.
			var pushed = member.ReadPush("UpdateFullModifierEvent", 5);
			Assert.Equal(JsonValueKind.Null, Raw.Data(pushed, "UpdateCityEvent").GetProperty("name").ValueKind);              // alone again, unnamed
			Assert.Equal(300, Raw.Data(pushed, "UpdateFullModifierEvent").GetProperty("investments").GetProperty("ironmine").GetProperty("amount").GetInt64());
			// A member put out of a city is under the join cooldown too.
			Assert.Equal("city_join_cooldown", Error(member.Send("command", "JoinCity", "cityId", "city-rivermoor")));
		}

		[Fact]
		public void AnInvitationNamesAListedPlayerOutsideTheCityAndLetsThemIntoAPrivateOne()
		{
			using var server = Seeded();
			using var host = Raw.Device(server, "city-rules-host");
			// Raw.Dev signs in with a dev user, so gwen has a PlayerName to invite by.
			using var gwen = Raw.Dev(server, "Gwen");
			Assert.Equal("city_invite_no_city", Error(host.Send("command", "InviteCityMember", "memberName", gwen.PlayerName)));   // the host's own city has no name
			host.Send("command", "CreateCity", "cityName", "Eastwatch");
			// The city is made private so the invitation is the only way in.
			host.Send("command", "SetCityMinLevel", "minLevel", 0);
			Assert.Equal("city_invite_invalid_user", Error(host.Send("command", "InviteCityMember", "memberName", "nobody")));
			// A valid invitation answers without a city error.
			Assert.Null(Raw.Event(host.Send("command", "InviteCityMember", "memberName", gwen.PlayerName), "CityActionErrorEvent"));
			// Each invitation arrives as one colon-separated string; the code reads the city id,
			// the city name and the score from it.
			string invitation = Raw.Data(gwen.ReadPush("UpdateCityInvitationsEvent", 5), "UpdateCityInvitationsEvent").GetProperty("invitations")[0].GetString();
			var parts = invitation.Split(':');
			Assert.Equal("Eastwatch", parts[1]);
			// The private city refuses a direct join, invitation or not.
			Assert.Equal("city_private", Error(gwen.Send("command", "JoinCity", "cityId", parts[0])));
			// A wrong score rejects the acceptance.
			Assert.Equal("city_invite_invalid", Error(gwen.Send("command", "AcceptCityInvite", "cityId", parts[0], "score", "1")));
			// The score carried in the invitation is the one that is accepted.
			var accepted = gwen.Send("command", "AcceptCityInvite", "cityId", parts[0], "score", parts[2]);
			// Accepting uses up the invitation and puts Gwen in the city.
			Assert.Equal(0, Raw.Data(accepted, "UpdateCityInvitationsEvent").GetProperty("invitations").GetArrayLength());
			Assert.Equal("Eastwatch", Raw.Data(accepted, "UpdateCityEvent").GetProperty("name").GetString());
			// The upper-cased name still matches Gwen, now a member.
			Assert.Equal("city_invite_own_member", Error(host.Send("command", "InviteCityMember", "memberName", gwen.PlayerName.ToUpperInvariant())));
		}

		// ---------------------------------------------------------------------------------------

		static Server Seeded()
		{
			// The file is read again on every call, so each test gets a fresh server with the same
			// starting state.
			return Server.Of(File.ReadAllText(Path.Combine(Repo.Root, "stubs", "GameServer", "seed.json")));
		}

		/// <summary>
		/// From the workshop, as a new player: past the tutorials, level 2 (the dev console's xp), the town
		/// hall repaired with five steps of 100 gold, into the city.
		/// </summary>
		static void ToTheCity(Client client)
		{
			client.SkipTutorials();
			client.Do("click buttonCheat");
			client.Do("type cheatLine give(xp,100)");
			client.Do("click closeCheats");
			client.ClosePopup("PlayerLevelUpPopupControl", "exitButton");
			// Five clicks of 100 fill the 500 repair; each waits for the previous total first so
			// no click is lost.
			for (int step = 1; step <= 5; step++)
			{
				client.WaitFor("progressLabel \"" + (step - 1) * 100 + "/500\"");
				client.Do("click TutInvestButton");
			}
			GoToTheCity(client);
			// The town hall's panel is the sign that the city view is ready.
			client.WaitFor("improvementName \"Town hall\"");
		}

		/// <summary>From the workshop to the city.</summary>
		static void GoToTheCity(Client client)
		{
			client.WaitFor("CityButton");
			client.Do("click CityButton");
			// The view's clone appearing marks the scene switch as complete.
			client.WaitFor("ViewCity(Clone)");
		}

		/// <summary>A player signed in with a dev login (named after it), in the workshop.</summary>
		static Client SignedIn(Server server, string deviceId, string user)
		{
			var client = new Client(server, deviceId);
			// The dev sign-in sets the player's display name to the user given.
			client.DevSignIn(user);
			return client;
		}

		/// <summary>Joins the finder's nth city, of that name.</summary>
		static void Join(Client client, int nth, string name)
		{
			client.Do("click cityFinder");
			// Waits for the list to fill before clicking a button by its index.
			client.WaitFor("joinButton");
			client.Do("click joinButton " + nth);
			client.Do("click positiveButton");
			// The city's name on the improvement panel confirms the join.
			client.WaitFor("improvementName \"" + name + "\"");
		}

		/// <summary>Invites by name from the members' nth card (a free place; one not selected yet).</summary>
		static void Invite(Client host, int card, string name)
		{
			host.Do("click itemPrefab(Clone)/selectionButton " + card);
			// The dialog's title confirms the free card was selected before typing.
			host.WaitFor("Invite a friend");
			host.Do("type inputField " + name);
			host.Do("click positiveButton");
		}

		/// <summary>
		/// Pulls the error code from a reply's CityActionErrorEvent, for tests that expect a
		/// refusal.
		/// </summary>
		static string Error(JsonElement events) { return Raw.Data(events, "CityActionErrorEvent").GetProperty("error").GetString(); }

		/// <summary>
		/// The last entry in the member list is taken as the newest joiner.
		/// </summary>
		static string MemberId(JsonElement joined) { return Raw.Data(joined, "UpdateCityEvent").GetProperty("members").EnumerateArray().Last().GetProperty("id").GetString(); }

	}
}
