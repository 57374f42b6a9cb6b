using System.IO;
using System.Text.Json;
using Xunit;

namespace Tests
{
	public class SignInTests : IClassFixture<Server>
	{
		readonly Server _server;
		public SignInTests(Server server) { _server = server; }

		[Fact]
		public void ANewPlayerSignsInWithItsDeviceIdAndSeesTheWorkshopWithTheStartingGold()
		{
			using var constants = JsonDocument.Parse(File.ReadAllText(Path.Combine(Repo.Data, "src", "staticdata", "constants.json")));
			var gold = Bellanor.Utils.FormatNumber(constants.RootElement.GetProperty("startingGold").GetInt64());
			using var client = new Client(_server, "new-player");
			client.SignIn();
			client.WaitFor("textGold \"" + gold + "\"");
			Assert.Contains("StaticData.Init()", client.Log);
			Assert.DoesNotContain("[Exception]", client.Log);
			Assert.True(client.Quit());
		}
	}
}
