// Stand-in for the game's server: a plain console program speaking the client's websocket protocol on
// 127.0.0.1, for running and testing the client on this machine.
//
//   GameServer [--port N] [--data DIR] [--state FILE]
//     --port N      websocket port on 127.0.0.1 (default 8080); the client's address is ws://127.0.0.1:N
//                   and the chat server stand-in (ChatServer.cs) is ws://127.0.0.1:N/chat
//     --data DIR    the data folder (default "data" in the working folder); static data is read from
//                   DIR/src/staticdata/*.json
//     --state FILE  keeps the players in FILE between runs (JSON); without it they live in memory only.
//                   seed.json (next to this file) is such a state to start from: other shopkeepers (some with
//                   offers and requests on the market) and their cities (Rivermoor, Greenhollow, Stonegate) to find, join and vote in; copy it to FILE
//
// Protocol: the client sends one JSON command per text frame,
// {"command":Name,...}, and waits for exactly one reply frame {"events":[{"event":Name,"data":{...}}]}
// holding every event the command caused; frames the server sends unasked carry "isLoop":true.
// Every answer is computed from the player's state, the command's values and the static data.
//
// Layout: Session.cs receives and dispatches commands by name to the [Command] methods of the
// partial class Session (one file per job area under Handlers/), and runs its [Tick] methods once a
// second; State/ holds the player model (each part with its ToClient dict), Modifier.cs the computed
// modifier, StaticData.cs the static data, Store.cs the players and the state file, Events.cs the
// event helpers and the clock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;

namespace GameServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 8080;
			string data = "data";
			string state = null;
			for (int i = 0; i < args.Length; i++)
			{
				string value = i + 1 < args.Length ? args[i + 1] : null;
				switch (args[i])
				{
					case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
					case "--data": data = value; i++; break;
					case "--state": state = value; i++; break;
					default:
						Console.Error.WriteLine("usage: GameServer [--port N] [--data DIR] [--state FILE]");
						return 2;
				}
			}

			Server.Data = new StaticData(data);
			Server.StateFile = state;
			Server.Store = Store.Load(state);
			Server.Log("static data from {0}: {1}; {2} players", data, string.Join(",", Server.Data.SectionNames), Server.Store.Players.Count);

			var ws = WebSocketHost.Start(port, new Dictionary<string, Func<Connection>> { { "/", () => new Session() }, { "/chat", () => new ChatSession() } });
			Server.StartTick();
			Server.Log("listening on ws://127.0.0.1:{0}", port);

			// Ctrl+C or SIGTERM: the state is saved before the process ends.
			var stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			AppDomain.CurrentDomain.ProcessExit += (s, e) => { lock (Server.Lock) Server.Save(); };
			stop.WaitOne();

			lock (Server.Lock) Server.Save();
			ws.Stop();
			Server.Log("stopped");
			return 0;
		}
	}
}
