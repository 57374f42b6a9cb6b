/*
 * Checks sign-in from start to finish through a game client, against a test server that xUnit
 * creates once and shares between both tests of the class. The starting gold is read from the
 * game's static data and formatted the way the HUD prints it. Each test can then wait for that
 * exact text instead of a fixed number.
 */
using System.IO;
using System.Text.Json;
using Xunit;

namespace Tests
{
	public class SignInTests : IClassFixture<Server>
	{
		readonly Server _server;
		public SignInTests(Server server) { _server = server; }

		/// <summary>A new player's gold as the HUD shows it.</summary>
		internal static string StartingGold()
		{
			using var constants = JsonDocument.Parse(File.ReadAllText(Path.Combine(Repo.Data, "src", "staticdata", "constants.json")));
			// The formatted string must match the HUD text exactly, with thousands separators
			// included: 1027 shows as "1,027".
			return Bellanor.Utils.FormatNumber(constants.RootElement.GetProperty("startingGold").GetInt64());
		}

		[Fact]
		public void ANewPlayerSignsInWithItsDeviceIdAndSeesTheWorkshopWithTheStartingGold()
		{
			var gold = StartingGold();
			using var client = new Client(_server, "new-player");
			client.SignIn();
			client.WaitFor("textGold \"" + gold + "\"");
			Assert.Contains("StaticData.Init()", client.Log);
			Assert.DoesNotContain("[Exception]", client.Log);
			Assert.True(client.Quit());
		}

		[Fact]
		public void PlayOnAReleaseBuildsStartOptionsReachesTheWorkshopWithTheStartingGoldAndFindsThatPlayerAgain()
		{
			var gold = StartingGold();
			// A release build takes the game server that settings.json names: this test's.
			var data = Repo.ReleaseData(_server);
			string first = null;
			for (int start = 0; start < 2; start++)
			{
				// Each pass starts a fresh client on the same release data, so the second pass
				// tests a return to the game.
				using var client = new Client(_server, "release-play", build: 7, data: data);
				client.WaitFor("buttonStart");
				client.Do("click buttonStart");
				client.WaitFor("textGold \"" + gold + "\"");
				// Takes the text after the first "SetCustomUserID " in the log, up to the end of
				// that line; this throws if the log never contains it.
				var player = client.Log.Split("SetCustomUserID ")[1].Split('\n')[0];
				// On the first pass first is null, so the id is compared with itself; on the
				// second pass it must equal the first run's id.
				Assert.Equal(first ?? player, player);
				first = player;
			}
		}
	}
}
