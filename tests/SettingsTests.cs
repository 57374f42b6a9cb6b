/*
 * Drives the settings window through the UI client and checks that each choice reaches the server
 * log and returns at the next sign in. OpenTab opens the window only when it is absent, then
 * switches tab and returns the screen text. NotificationMarks turns the toggle rows into booleans.
 * The crash test compares a dev build, which files no report, with a release build configured
 * through its dev options panel.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
	/// <summary>The settings window: game options, notifications, volume, language, help, screenshot; and the crash report.</summary>
	public class SettingsTests : IClassFixture<Server>
	{
		readonly Server _server;
		public SettingsTests(Server server) { _server = server; }

		static string OpenTab(Client client, string tab)
		{
			// The window is opened only when absent, so successive calls just switch tabs inside
			// the open window.
			if (!client.Screen().Contains("settingsPrefab(Clone)"))
			{
				client.Do("click buttonSettings");
				client.WaitFor("settingsPrefab(Clone)");
			}
			client.Do("click " + tab);
			return client.Screen();
		}

		// The check marks of the notification rows, in order.
		static bool[] NotificationMarks(string screen)
		{
			// The text before the first row marker is skipped. Each later piece is one row, true
			// when it shows a check mark; four rows with the second unchecked give {true, false,
			// true, true}.
			return screen.Split("settingTogglePrefab(Clone)").Skip(1).Select(row => row.Contains("checkmark [image checkmark]")).ToArray();
		}

		[Fact]
		public void GameOptionsNotificationsAndVolumeAreSavedAndComeBackAtTheNextSignIn()
		{
			using (var client = new Client(_server, "options"))
			{
				client.SignIn();
				Assert.DoesNotContain("multicraftCheckmark", OpenTab(client, "gameOptionsTabButton"));
				client.Do("click multicraftToggle");
				// Craft vision is toggled twice, so the log holds hide_uncraftable true and then
				// false, as the ordered regex below requires.
				client.Do("click craftVisionToggle");
				client.Do("click craftVisionToggle");
				var marks = NotificationMarks(OpenTab(client, "notificationsTabButton"));
				Assert.Equal(new[] { true, true, true, true }, marks);
				// Unchecks the second notification row, logged as quest notifications false.
				client.Do("click settingToggle 2");
				OpenTab(client, "setupTabButton");
				client.Do("type soundBar 0.25");
				client.Do("click exitButton");
				client.WaitFor("buttonSettings");
				Assert.True(client.Quit());
			}
			// The server log is read after the client quits, so every setting has been sent by
			// then.
			var log = _server.Log;
			Assert.Matches("setting multicraft = true", log);
			Assert.Matches("setting hide_uncraftable = true[\\s\\S]*setting hide_uncraftable = false", log);
			Assert.Matches("setting quest_push_notifications = false", log);
			Assert.Matches("setting sound_volume = 0.25", log);
			Assert.Matches("push token android local-\\w+", log);
			// The same device id signs in again, so the options come back from what was saved.
			using (var client = new Client(_server, "options"))
			{
				client.SignIn();
				var options = OpenTab(client, "gameOptionsTabButton");
				Assert.Contains("multicraftCheckmark [image checkmark]", options);
				Assert.DoesNotContain("craftVisionCheckmark", options);
				Assert.Equal(new[] { true, false, true, true }, NotificationMarks(OpenTab(client, "notificationsTabButton")));
				Assert.Contains("soundBar [slider 0.25]", OpenTab(client, "setupTabButton"));
				Assert.True(client.Quit());
			}
		}

		[Fact]
		public void ChoosingTheOtherLanguageRestartsTheGameInItAndTheCurrentOneAsksNothing()
		{
			using var client = new Client(_server, "language");
			client.SignIn();
			OpenTab(client, "setupTabButton");
			// The first toggle is the current language; choosing it raises no restart alert.
			client.Do("click languageButtonToggle 1");
			Assert.DoesNotContain("AlertPopupPrefab(Clone)", client.Screen());
			client.Do("click languageButtonToggle 2");
			client.WaitFor("body \"The game must restart to change the language.\"");
			client.Do("click positiveButton");
			Assert.Contains("descriptionText \"Fabriquer un couteau\"", client.WaitFor("buttonText \"Taverne\""));
			Assert.Contains("topTitle \"Paramètres\"", OpenTab(client, "setupTabButton"));
			Assert.Matches("setting lang = \"fr\"", _server.Log);
			Assert.True(client.Quit());
		}

		[Fact]
		public void TheFaqAndContactButtonsOpenTheHelpDeskForThisPlayer()
		{
			using var client = new Client(_server, "help");
			client.SignIn();
			OpenTab(client, "setupTabButton");
			client.Do("click faqButton");
			client.Do("click contactUsButton");
			client.Do("wait 0.3");
			var log = client.Log;
			Assert.Matches("Helpshift.setUserIdentifier \\w+\\s+\\S* ?Helpshift.showFAQs", log);
			Assert.Contains("Helpshift.showConversation", log);
			Assert.True(client.Quit());
		}

		[Fact]
		public void TheScreenshotModeHidesTheHudUntilItsExitButton()
		{
			using var client = new Client(_server, "screenshot");
			client.SignIn();
			OpenTab(client, "setupTabButton");
			client.Do("click screenshotButton");
			var screen = client.WaitFor("exitScreenshotButton");
			Assert.DoesNotContain("buttonSettings", screen);
			Assert.DoesNotContain("settingsPrefab(Clone)", screen);
			Assert.DoesNotContain("textGold", screen);
			client.Do("click exitScreenshotButton");
			screen = client.WaitFor("buttonSettings");
			Assert.Contains("textGold", screen);
			Assert.DoesNotContain("exitScreenshotButton", screen);
			Assert.True(client.Quit());
		}

		[Fact]
		public void AReleaseBuildReportsItsFirstErrorOnceAndADevBuildNone()
		{
			var reports = Path.Combine(_server.Folder, "crash-reports.log");
			using (var client = new Client(_server, "crash-dev"))
			{
				client.SignIn();
				Assert.Matches("\\[(Exception|Error)\\]", client.Log); // the errors a release build would report
				Assert.True(client.Quit());
			}
			// A dev build logs errors but must file no report under its version.
			Assert.False(File.Exists(reports) && File.ReadAllText(reports).Contains("v0.0.00000"));
			// A release build whose reports carry version v0.0.00007.
			using (var client = new Client(_server, "crash-release", 7))
			{
				// The dev options panel of a release build: Advance 5 times, Start, Advance twice.
				client.WaitFor("buttonAdvance");
				for (int i = 0; i < 5; i++) client.Do("click buttonAdvance");
				client.Do("click buttonStart");
				client.Do("click buttonAdvance");
				client.Do("click buttonAdvance");
				client.WaitFor("textServer");
				// The release build is pointed at this test server and the repository's data.
				client.Do("type textServer " + _server.Address);
				client.Do("type textDataServer " + Repo.Data);
				client.SignIn();
				Assert.True(client.Quit());
			}
			var lines = File.ReadAllLines(reports).Where(l => l.Contains("\"version\":\"v0.0.00007\"")).ToArray();
			// Errors occur during sign in, yet exactly one report line has this version, because
			// only the first error is reported.
			Assert.Single(lines);
			Assert.Matches("\"message\":\"[^\"]", lines[0]);
			Assert.Contains("\"stack\":\"", lines[0]);
			Assert.Matches("crash report \\w+ from player \\w+", _server.Log);
		}
	}
}
