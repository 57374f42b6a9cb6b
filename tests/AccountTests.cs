/*
 * Drives the game through Client sessions against one Server shared by the class fixture, and
 * checks dev sign-in, device linking and sign-out by the text that the screen and the logs show.
 * Several tests open clients one after another with the same device id or dev login, so a later
 * session can prove what an earlier one stored. Every session ends by asserting that Quit returns
 * true.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	/// <summary>Sign-in with a dev login, linking the device in the settings' account tab, signing out.</summary>
	public class AccountTests : IClassFixture<Server>
	{
		readonly Server _server;
		public AccountTests(Server server) { _server = server; }

		/// <summary>
		/// Opens the settings and switches to the connection options tab, then waits for the Device
		/// row, so callers can click that row's toggle straight away.
		/// </summary>
		static void OpenAccountTab(Client client)
		{
			client.Do("click buttonSettings");
			client.WaitFor("connectionOptionsTabButton");
			client.Do("click connectionOptionsTabButton");
			client.WaitFor("authText \"Device\"");
		}

		[Fact]
		public void ADevUserSignsInAgainAsTheSamePlayerWithItsGoldAndAWrongPasswordIsRefused()
		{
			// Holds the whole textGold fragment read after the cheat, so the second session can
			// wait for exactly the same text.
			string gold;
			using (var client = new Client(_server, "dev-first"))
			{
				client.DevSignIn("dana", "secret");
				client.Do("click buttonCheat");
				client.WaitFor("giveGold");
				client.Do("click giveGold");
				client.Do("wait 2"); // the answer, and the counter rolling up for a second
				gold = Regex.Match(client.Screen(), "textGold \"[^\"]*\"").Value;
				// The cheat must have changed the gold, or the second session would prove nothing
				// about keeping it.
				Assert.NotEqual("textGold \"" + SignInTests.StartingGold() + "\"", gold);
				Assert.True(client.Quit());
			}
			using (var client = new Client(_server, "dev-second"))
			{
				Assert.Contains("textName \"dana\"", client.DevSignIn("dana", "secret"));
				client.WaitFor(gold);
				Assert.True(client.Quit());
			}
			// Exactly one new player is logged for dana over both sessions, so the second sign-in
			// reused the first player.
			Assert.Single(Regex.Matches(_server.Log, "new player \\w+ for dev user dana\\b"));
			using (var client = new Client(_server, "dev-third"))
			{
				client.WaitFor("textUser");
				client.Do("type textUser dana");
				client.Do("type textPassword wrong");
				client.Do("click buttonDev");
				// The wrong password gets this dialog; confirming it returns to the login form.
				client.WaitFor("body \"This account is not valid.\"");
				client.Do("click positiveButton");
				// The user field still holds "dana" after the refusal.
				Assert.Contains("textUser [input \"dana\"]", client.WaitFor("buttonDev"));
				Assert.True(client.Quit());
			}
		}

		[Fact]
		public void ADevUserLinksThisDeviceWhichThenSignsInToItsShopWhileGooglePlayRefuses()
		{
			using (var client = new Client(_server, "link-device"))
			{
				client.DevSignIn("fay", "pw");
				OpenAccountTab(client);
				// Google Play is clicked first; its row info must stay empty and the log must say
				// the service is unavailable.
				client.Do("click googleplay/authToggleButton");
				client.Do("click device/authToggleButton");
				// The linked device row's info is the device id with a web_ prefix.
				var screen = client.WaitFor("authInfo \"web_link-device\"");
				Assert.Matches("authText \"Google Play\"\\s+authInfo \"\"", screen);
				Assert.Contains("PlayGameServices.authenticate: Google Play Game Services are not available", client.Log);
				Assert.True(client.Quit());
			}
			// Same device id with a plain sign-in: it must land on fay's player.
			using (var client = new Client(_server, "link-device"))
			{
				Assert.Contains("textName \"fay\"", client.SignIn());
				Assert.True(client.Quit());
			}
		}

		[Fact]
		public void LinkingADeviceThatHoldsAnotherShopOffersToRestartInThatShop()
		{
			// This session creates a player on taken-device, so the device already holds a game
			// when hal tries to link it.
			using (var client = new Client(_server, "taken-device"))
			{
				client.SignIn();
				Assert.True(client.Quit());
			}
			using (var client = new Client(_server, "taken-device"))
			{
				client.DevSignIn("hal", "pw");
				OpenAccountTab(client);
				client.Do("click device/authToggleButton");
				client.WaitFor("body \"This account belongs to another game. Restart with it?\"");
				client.Do("click positiveButton");
				// Accepting restarts in the device's own player, which has no name.
				client.WaitFor("textName \"\"");
				Assert.True(client.Quit());
			}
		}

		[Fact]
		public void SigningOutFromTheDeviceRowGoesBackToTheLoginScreenOnlyOnceConfirmed()
		{
			using var client = new Client(_server, "sign-out");
			client.SignIn();
			OpenAccountTab(client);
			// Opening the tab again rebuilds its rows rather than adding them again.
			client.Do("click setupTabButton");
			client.Do("click connectionOptionsTabButton");
			Assert.Single(Regex.Matches(client.WaitFor("authText \"Device\""), "authText \"Device\""));
			client.Do("click device/authToggleButton");
			client.WaitFor("body \"Sign out of Device?\"");
			// Declining leaves the device signed in, so its row info still shows the id.
			client.Do("click negativeButton");
			Assert.Contains("authInfo \"web_sign-out\"", client.Screen());
			client.Do("click device/authToggleButton");
			client.WaitFor("body \"Sign out of Device?\"");
			client.Do("click positiveButton");
			// The dev login screen appearing shows the sign-out went through.
			client.WaitFor("ControlDevOptionsPrefab(Clone)");
			// The HUD went while the user still stood; signing in again (a relog) brings it back.
			Assert.Contains("textName \"\"", client.SignIn());
			// No exception may be logged through the sign-out and the relog.
			Assert.DoesNotContain("[Exception]", client.Log);
			Assert.True(client.Quit());
		}
	}
}
