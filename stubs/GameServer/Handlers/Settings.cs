// Stand-in game server, settings area: the player's settings, push tokens and the client's crash reports.
using System.Collections.Generic;
using System.IO;

namespace GameServer
{
	public partial class Session
	{
		/// <summary>The crash reports, one JSON line each, in the server's working folder.</summary>
		public const string CrashReportFile = "crash-reports.log";

		/// <summary>SaveSetting {name, value}: the client has applied it already; kept (lang too) for the next sign-in.</summary>
		[Command]
		void SaveSetting(Command c)
		{
			string name = c.Str("name");
			if (string.IsNullOrEmpty(name)) return;
			Player.SetSetting(name, c.Get("value"));
			Server.Log("player {0} setting {1} = {2}", Player.Id, name, Json.Write(Player.Settings[name]));
		}

		/// <summary>AddPushToken {platform, value}.</summary>
		[Command]
		void AddPushToken(Command c)
		{
			string platform = c.Str("platform") ?? "", token = c.Str("value");
			if (string.IsNullOrEmpty(token)) return;
			if (!Player.PushTokens.TryGetValue(platform, out List<string> tokens)) Player.PushTokens[platform] = tokens = new List<string>();
			if (tokens.Contains(token)) return;
			tokens.Add(token);
			Server.Log("player {0} push token {1} {2}", Player.Id, platform, token);
		}

		/// <summary>RemovePushToken {platform, value}.</summary>
		[Command]
		void RemovePushToken(Command c)
		{
			if (Player.PushTokens.TryGetValue(c.Str("platform") ?? "", out List<string> tokens) && tokens.Remove(c.Str("value")))
				Server.Log("player {0} push token {1} {2} removed", Player.Id, c.Str("platform"), c.Str("value"));
		}

		/// <summary>
		/// ReportError {err: {clientHash, version, platform, serverVersion, message, stack, system info}}, sent
		/// raw by a release build's CrashHandler on its first error, signed in or not: recorded with the
		/// player's id; the answer is the empty reply.
		/// </summary>
		[Command(Anonymous = true)]
		void ReportError(Command c)
		{
			var report = new Dictionary<string, object> { { "at", Clock.Now }, { "player", Player?.Id }, { "err", c.Dict("err") } };
			File.AppendAllText(CrashReportFile, Json.Write(report) + "\n");
			Server.Log("crash report {0} from player {1}: {2}", c.Dict("err").GetValueOrDefault("clientHash"), Player?.Id, c.Dict("err").GetValueOrDefault("message"));
		}
	}
}
