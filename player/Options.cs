using System;
using System.IO;

namespace Player
{
	/// <summary>The command line: where the game server, the data and the chat server are, and who this device is.</summary>
	class Options
	{
		public string server;
		public string data;
		public string chat;
		public string deviceId;
		public string prefs = "PlayerPrefs.json";
		public int build;

		public static Options Parse(string[] args)
		{
			var o = new Options();
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--server": o.server = args[i + 1]; break;
					case "--data": o.data = args[i + 1]; break;
					case "--chat": o.chat = args[i + 1]; break;
					case "--device-id": o.deviceId = args[i + 1]; break;
					case "--prefs": o.prefs = args[i + 1]; break;
					case "--build": o.build = int.Parse(args[i + 1]); break;
					default: return null;
				}
			}
			if (args.Length % 2 != 0 || o.server == null || o.data == null) return null;
			return o;
		}

		/// <summary>The data address as a folder on this machine (it is a path or a file:// address).</summary>
		public string DataFolder
		{
			get { return data.StartsWith("file://") ? new Uri(data).LocalPath : Path.GetFullPath(data); }
		}
	}
}
