using System.IO;
using Xunit;

namespace Tests
{
	public class DataTests : IClassFixture<Server>
	{
		readonly Server _server;
		public DataTests(Server server) { _server = server; }

		static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (var dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
		}

		[Fact]
		public void StaticDataOfAnotherCodeHashStopsTheLoadWith4102()
		{
			var data = Path.Combine(Directory.CreateTempSubdirectory("data").FullName, "data");
			Copy(Path.Combine(Repo.Data, "web"), Path.Combine(data, "web"));
			Copy(Path.Combine(Repo.Data, "lang"), Path.Combine(data, "lang"));
			File.WriteAllText(Path.Combine(data, "web", "high", "staticdata", "staticdata_hash"), "{\"codeHash\": \"00000000000000000000000000000000\"}");

			using var client = new Client(_server, "other-hash", data: data);
			client.WaitFor("buttonDeviceId");
			client.Do("click buttonDeviceId");
			var screen = client.WaitFor("(4102)");
			Assert.Contains("The game data could not be loaded.", screen);
			Assert.DoesNotContain("StaticData.Init()", client.Log);
		}
	}
}
