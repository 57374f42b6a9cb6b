/*
 * Starts a client on the shared server, checks the dev options screen shows the server address and
 * a device id button, then quits and expects the game's dispose logged.
 */
using Xunit;

namespace Tests
{
	public class StartTests : IClassFixture<Server>
	{
		readonly Server _server;
		public StartTests(Server server) { _server = server; }

		[Fact]
		public void StartShowsTheDevOptionsWithTheServerAddressAndQuitsThroughShutdown()
		{
			using var client = new Client(_server);
			var screen = client.WaitFor("ControlDevOptions");
			Assert.Contains("textServer [input \"" + _server.Address + "\"]", screen);
			Assert.Contains("buttonDeviceId [button]", screen);
			Assert.True(client.Quit());
			Assert.Contains("Game.OnDispose", client.Log);
		}
	}
}
