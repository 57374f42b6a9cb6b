/*
 * Checks that replacing the code hash in a copied staticdata_hash file makes the sign-in stop with
 * error 4102 and a load-failure message.
 */
using System.IO;
using Xunit;

namespace Tests
{
	public class DataTests : IClassFixture<Server>
	{
		readonly Server _server;
		public DataTests(Server server) { _server = server; }

		[Fact]
		public void StaticDataOfAnotherCodeHashStopsTheLoadWith4102()
		{
			var data = Repo.CopyData();
			File.WriteAllText(Path.Combine(data, "web", "high", "staticdata", "staticdata_hash"), "{\"codeHash\": \"00000000000000000000000000000000\"}");

			using var client = new Client(_server, "other-hash", data: data);
			client.WaitFor("buttonDeviceId");
			client.Do("click buttonDeviceId");
			var screen = client.WaitFor("(4102)");
			Assert.Contains("The game data could not be loaded.", screen);
			// StaticData.Init() missing from the log shows the load stopped before the static data
			// was set up.
			Assert.DoesNotContain("StaticData.Init()", client.Log);
		}
	}
}
