/*
 * Holds a server address and a static data CRC setting.
 */
namespace Bellanor
{
	public class LoadingSetting
	{
		public string server = "wss://game.example";
		public long staticDataCrc = 0;
	}
}
