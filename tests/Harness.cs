using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>The repository's folders, found from where the tests run.</summary>
	static class Repo
	{
		public static readonly string Root = Find();
		public static string Data { get { return Path.Combine(Root, "data"); } }
		public static string Bin { get { return AppContext.BaseDirectory; } }

		/// <summary>A copy of what the data address hands out (web, lang and promotions) in a folder of its own, to edit.</summary>
		public static string CopyData()
		{
			var data = Path.Combine(Directory.CreateTempSubdirectory("data").FullName, "data");
			Copy(Path.Combine(Data, "web"), Path.Combine(data, "web"));
			Copy(Path.Combine(Data, "lang"), Path.Combine(data, "lang"));
			Copy(Path.Combine(Data, "promotions"), Path.Combine(data, "promotions"));
			return data;
		}

		/// <summary>A copy of the data for a release build, whose settings.json names that game server.</summary>
		public static string ReleaseData(Server server)
		{
			var data = CopyData();
			File.WriteAllText(Path.Combine(data, "web", "high", "settings.json"), "{\"server\": \"" + server.Address + "\", \"staticDataCrc\": 0}");
			return data;
		}

		static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (var dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
		}

		static string Find()
		{
			foreach (var a in typeof(Repo).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false))
				if (((System.Reflection.AssemblyMetadataAttribute)a).Key == "RepoRoot") return Path.GetFullPath(((System.Reflection.AssemblyMetadataAttribute)a).Value);
			throw new InvalidOperationException("the build didn't say where the repository is");
		}
	}

	/// <summary>A program of this repository run as its own process, its standard output read line by line.</summary>
	class Program : IDisposable
	{
		readonly Process _process;
		readonly List<string> _lines = new List<string>();
		readonly StringBuilder _log = new StringBuilder();
		readonly StringBuilder _output = new StringBuilder();

		/// <summary>timeZone (a zoneinfo name) is the program's local time zone; null keeps this machine's.</summary>
		public Program(string dll, string workingDir, string[] args, string timeZone = null)
		{
			var info = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
			if (timeZone != null) info.Environment["TZ"] = timeZone;
			info.ArgumentList.Add(Path.Combine(Repo.Bin, dll));
			foreach (var a in args) info.ArgumentList.Add(a);
			_process = Process.Start(info);
			_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); _output.AppendLine(e.Data); Monitor.PulseAll(_lines); } };
			_process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_log) _log.AppendLine(e.Data); };
			_process.BeginOutputReadLine();
			_process.BeginErrorReadLine();
		}

		public string Log { get { lock (_log) return _log.ToString(); } }

		/// <summary>All its standard output so far, the lines taken by ReadUntil too.</summary>
		public string Output { get { lock (_lines) return _output.ToString(); } }

		public void Send(string line)
		{
			_process.StandardInput.WriteLine(line);
			_process.StandardInput.Flush();
		}

		/// <summary>The lines printed up to the first that matches, which is taken off too.</summary>
		public List<string> ReadUntil(Func<string, bool> last, double seconds)
		{
			var deadline = DateTime.UtcNow.AddSeconds(seconds);
			lock (_lines)
			{
				while (true)
				{
					int i = _lines.FindIndex(l => last(l));
					if (i >= 0)
					{
						var taken = _lines.GetRange(0, i + 1);
						_lines.RemoveRange(0, i + 1);
						return taken;
					}
					var left = deadline - DateTime.UtcNow;
					if (left <= TimeSpan.Zero || _process.HasExited && !Monitor.Wait(_lines, 100))
						throw new TimeoutException("no line came in time; printed so far:\n" + string.Join("\n", _lines) + "\nlog:\n" + Tail(Log));
					Monitor.Wait(_lines, left);
				}
			}
		}

		public bool WaitForExit(int ms) { return _process.WaitForExit(ms); }
		public int ExitCode { get { return _process.ExitCode; } }

		public void Dispose()
		{
			if (!_process.HasExited) { try { _process.Kill(true); } catch (InvalidOperationException) { } }
			_process.Dispose();
		}

		public static string Tail(string text)
		{
			return text.Length > 6000 ? text.Substring(text.Length - 6000) : text;
		}
	}

	/// <summary>The game server stand-in on a free loopback port, shared by the tests.</summary>
	public sealed class Server : IDisposable
	{
		readonly Program _program;
		public readonly int Port;
		public readonly string Folder = Directory.CreateTempSubdirectory("server").FullName;

		public Server() : this(null) { }

		/// <summary>A server that keeps its players in stateFile between runs (--state); not public: fixtures have one public constructor.</summary>
		internal Server(string stateFile)
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			var args = new List<string> { "--port", Port.ToString(), "--data", Repo.Data };
			if (stateFile != null) args.AddRange(new[] { "--state", stateFile });
			_program = new Program("GameServer.dll", Folder, args.ToArray());
			_program.ReadUntil(l => l.Contains("listening"), 30);
		}

		/// <summary>A server started from that state (its players and cities, as the server keeps them).</summary>
		internal static Server Of(string state)
		{
			string file = Path.Combine(Directory.CreateTempSubdirectory("state").FullName, "state.json");
			File.WriteAllText(file, state);
			return new Server(file);
		}

		/// <summary>A server holding the new player that device's sign-in made on a first server, edited.</summary>
		internal static Server WithPlayer(string deviceId, Action<JsonNode> edit)
		{
			string first = Path.Combine(Directory.CreateTempSubdirectory("state").FullName, "new.json");
			using (var server = new Server(first))
			using (Raw.Device(server, deviceId))
			{
				var deadline = DateTime.UtcNow.AddSeconds(10);
				while (!(File.Exists(first) && File.ReadAllText(first).Contains(deviceId)) && DateTime.UtcNow < deadline) Thread.Sleep(100);
			}
			var doc = JsonNode.Parse(File.ReadAllText(first));
			edit(doc["Players"][0]);
			return Of(doc.ToJsonString());
		}

		public string Address { get { return "ws://127.0.0.1:" + Port; } }
		/// <summary>The server's log (what it printed).</summary>
		public string Log { get { return _program.Output + _program.Log; } }

		public void Dispose() { _program.Dispose(); }
	}

	/// <summary>A player's game driven by typed commands (player/'s): what every test does with it.</summary>
	public abstract class Game : IDisposable
	{
		/// <summary>Runs one typed command and gives what it printed.</summary>
		public abstract string Do(string command, double seconds = 60);

		/// <summary>What the game logged.</summary>
		public abstract string Log { get; }

		public abstract void Dispose();

		public string Screen() { return Do("screen"); }

		/// <summary>Lets the game run until the screen shows the text and takes taps (no window stack's click catcher is up, as
		/// while the views change: the game drops taps meanwhile), and gives that screen.</summary>
		public string WaitFor(string text, double seconds = 30)
		{
			var deadline = DateTime.UtcNow.AddSeconds(seconds);
			string screen;
			while (!(screen = Screen()).Contains(text) || screen.Contains("clickCatcher [clickable]"))
			{
				if (DateTime.UtcNow > deadline)
					throw new Xunit.Sdk.XunitException("the screen never showed \"" + text + "\":\n" + screen + "\nlog:\n" + Program.Tail(Log));
				Do("wait 0.3");
			}
			return screen;
		}

		/// <summary>Types each cheat into the dev console's line, one at a time (it sends one command at a time), waiting for each one's answer; then closes the console.</summary>
		public void Cheat(params string[] cheats)
		{
			Do("click buttonCheat");
			WaitFor("cheatLine");
			foreach (var cheat in cheats)
			{
				Do("type cheatLine " + cheat);
				for (var deadline = DateTime.UtcNow.AddSeconds(20); ; Do("wait 0.2"))
				{
					var log = Log;
					int sent = log.LastIndexOf("\"cheatCommand\":\"" + cheat + "\"");
					if (sent >= 0 && log.IndexOf("ServerReceived: {\"events\"", sent) > 0) break;
					if (DateTime.UtcNow > deadline) throw new Xunit.Sdk.XunitException("no answer to " + cheat);
				}
			}
			Do("click closeCheats");
		}

		/// <summary>Lets the game run until its log shows the text.</summary>
		public void WaitForLog(string text, double seconds = 20)
		{
			for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !Log.Contains(text); Do("wait 0.2"))
				if (DateTime.UtcNow > deadline) throw new Xunit.Sdk.XunitException("the game never logged " + text);
		}

		/// <summary>Closes a popup by its button once it takes taps (after its first second) and waits until it is gone.</summary>
		public void ClosePopup(string popup, string button)
		{
			WaitFor(popup);
			Do("wait 1.2");
			Do("click " + popup + "(Clone)/" + button);
			Gone(popup);
		}

		/// <summary>Lets the game run until the screen no longer shows the text.</summary>
		public void Gone(string text)
		{
			for (var deadline = DateTime.UtcNow.AddSeconds(20); Screen().Contains(text); Do("wait 0.3"))
				if (DateTime.UtcNow > deadline) throw new Xunit.Sdk.XunitException("the screen still shows \"" + text + "\"");
		}

		/// <summary>The lines of a screen from the first one naming name (else the first whose name begins so), as deep as it and below.</summary>
		public static string Block(string screen, string name)
		{
			var lines = screen.Split('\n');
			int start = Array.FindIndex(lines, l => l.TrimStart() == name || l.TrimStart().StartsWith(name + " "));
			if (start < 0) start = Array.FindIndex(lines, l => l.TrimStart().StartsWith(name));
			Assert.True(start >= 0, "no " + name + " on the screen:\n" + screen);
			int indent = lines[start].Length - lines[start].TrimStart().Length;
			return string.Join("\n", lines.Skip(start).TakeWhile((l, i) => i == 0 || l.Length - l.TrimStart().Length > indent));
		}

		/// <summary>Signs in with this device's id from the dev options screen and waits for the workshop.</summary>
		public string SignIn()
		{
			WaitFor("buttonDeviceId");
			Do("click buttonDeviceId");
			return WaitFor("ViewWorkshop(Clone)");
		}

		/// <summary>Signs in with a dev login from the login screen and waits for the workshop.</summary>
		public string DevSignIn(string user, string password = "secret")
		{
			WaitFor("textUser");
			Do("type textUser " + user);
			Do("type textPassword " + password);
			Do("click buttonDev");
			return WaitFor("ViewWorkshop(Clone)");
		}

		/// <summary>Skips every tutorial as a dev build offers it (a double click on the guide's bubble, then OK),
		/// and waits for the workshop's navigation.</summary>
		public string SkipTutorials()
		{
			WaitFor("info_genericLeft(Clone)");
			Do("click info_genericLeft(Clone)");
			Do("click info_genericLeft(Clone)");
			WaitFor("positiveButton");
			Do("click positiveButton");
			var screen = WaitFor("workers [button]");
			// The flags go to the server one command at a time: wait for the answer to the last one.
			int tutorials = File.ReadAllText(Path.Combine(Repo.Data, "src", "staticdata", "tutorials.json")).Split("\"index\"").Length - 1;
			for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Do("wait 0.3"))
			{
				var log = Log;
				int sent = log.Split("\"command\":\"SetTutorial\"").Length - 1;
				if (sent >= tutorials && log.IndexOf("ServerReceived", log.LastIndexOf("\"command\":\"SetTutorial\"")) > 0) return screen;
				if (DateTime.UtcNow > deadline) throw new Xunit.Sdk.XunitException("the tutorials' flags never all reached the server:\n" + Program.Tail(log));
			}
		}
	}

	/// <summary>One player's game: player/ in its own folder (its own PlayerPrefs), typed commands in, screens out.</summary>
	public sealed class Client : Game
	{
		readonly Program _program;
		public readonly string Folder = Directory.CreateTempSubdirectory("player").FullName;

		/// <summary>prefs: the PlayerPrefs file (else one in Folder); timeZone: the device's (else this machine's).</summary>
		public Client(Server server, string deviceId = null, int build = 0, string data = null, string prefs = null, string timeZone = null)
		{
			var args = new List<string> { "--server", server.Address, "--chat", server.Address + "/chat", "--data", data ?? Repo.Data, "--build", build.ToString() };
			if (deviceId != null) { args.Add("--device-id"); args.Add(deviceId); }
			if (prefs != null) { args.Add("--prefs"); args.Add(prefs); }
			_program = new Program("Player.dll", Folder, args.ToArray(), timeZone);
		}

		public override string Do(string command, double seconds = 60)
		{
			_program.Send(command);
			var lines = _program.ReadUntil(l => l == "--", seconds);
			lines.RemoveAt(lines.Count - 1);
			return string.Join("\n", lines);
		}

		public override string Log { get { return _program.Log; } }

		/// <summary>Quits through the game's own shutdown; true when the program ended by itself.</summary>
		public bool Quit()
		{
			_program.Send("quit");
			return _program.WaitForExit(20000) && _program.ExitCode == 0;
		}

		public override void Dispose() { _program.Dispose(); }
	}

	/// <summary>A connection of its own to the server stand-in, speaking the game's protocol: commands in, the events of their replies (or pushes) out.</summary>
	public sealed class Raw : IDisposable
	{
		readonly ClientWebSocket _socket = new ClientWebSocket();

		/// <summary>The events of the reply to Authorize.</summary>
		public JsonElement SignIn { get; }

		/// <summary>The player name its sign-in holds.</summary>
		public string PlayerName { get { return SignIn[0].GetProperty("data").GetProperty("user").GetProperty("playername").GetString(); } }

		/// <summary>A connection to that address that sends nothing yet (the chat's).</summary>
		public Raw(string address) { _socket.ConnectAsync(new Uri(address), CancellationToken.None).Wait(); }

		Raw(Server server, params object[] authorize) : this(server.Address)
		{
			SignIn = Send(new object[] { "command", "Authorize", "version", "v0.0.00000" }.Concat(authorize).ToArray());
		}

		public static Raw Device(Server server, string deviceId) { return new Raw(server, "authType", "device", "deviceId", deviceId); }
		public static Raw Dev(Server server, string user) { return new Raw(server, "authType", "dev", "username", user, "password", "secret"); }

		/// <summary>Sends {key: value, ...}.</summary>
		public void Write(params object[] keyValues)
		{
			var message = new Dictionary<string, object>();
			for (int i = 0; i < keyValues.Length; i += 2) message[(string)keyValues[i]] = keyValues[i + 1];
			_socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
		}

		/// <summary>Sends {key: value, ...} and gives the events of its reply (frames pushed meanwhile are skipped).</summary>
		public JsonElement Send(params object[] keyValues)
		{
			Write(keyValues);
			return JsonDocument.Parse(Reply()).RootElement.GetProperty("events");
		}

		/// <summary>Sends a command whose values are JSON text, and gives the events of its reply as text ("[]" when none).</summary>
		public string Ask(string command, string args)
		{
			_socket.SendAsync(Encoding.UTF8.GetBytes("{\"command\":\"" + command + "\"," + args + "}"), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
			string reply = Reply();
			return reply.Substring(reply.IndexOf('['), reply.LastIndexOf(']') - reply.IndexOf('[') + 1);
		}

		public void Cheat(params string[] cheats)
		{
			foreach (var cheat in cheats) Send("command", "CheatCommand", "cheatCommand", cheat);
		}

		/// <summary>The next frame that isn't a push.</summary>
		string Reply()
		{
			while (true)
			{
				string frame = Text(10);
				if (!JsonDocument.Parse(frame).RootElement.TryGetProperty("isLoop", out _)) return frame;
			}
		}

		/// <summary>The events of the first unasked frame holding that event.</summary>
		public JsonElement ReadPush(string name, double seconds) { return ReadPush(e => e.GetProperty("event").GetString() == name, seconds); }

		/// <summary>The events of the first unasked frame holding an event that matches.</summary>
		public JsonElement ReadPush(Func<JsonElement, bool> match, double seconds)
		{
			var deadline = DateTime.UtcNow.AddSeconds(seconds);
			while (true)
			{
				var events = Receive((deadline - DateTime.UtcNow).TotalSeconds).GetProperty("events");
				if (events.EnumerateArray().Any(match)) return events;
			}
		}

		/// <summary>The next frame.</summary>
		public JsonElement Receive(double seconds) { return JsonDocument.Parse(Text(seconds)).RootElement; }

		string Text(double seconds)
		{
			var text = new StringBuilder();
			var buffer = new byte[65536];
			WebSocketReceiveResult result;
			do
			{
				result = _socket.ReceiveAsync(buffer, new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(seconds, 0.1))).Token).Result;
				text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
			}
			while (!result.EndOfMessage);
			return text.ToString();
		}

		/// <summary>The data of the last event of that name, or null.</summary>
		public static JsonElement? Event(JsonElement events, string name)
		{
			var found = events.EnumerateArray().LastOrDefault(e => e.GetProperty("event").GetString() == name);
			return found.ValueKind == JsonValueKind.Undefined ? null : found.GetProperty("data");
		}

		/// <summary>The data of the last event of that name.</summary>
		public static JsonElement Data(JsonElement events, string name) { return Event(events, name).Value; }

		/// <summary>A number in the data of the last event of that name, by its path of keys.</summary>
		public static long Long(JsonElement events, string name, params string[] path)
		{
			var value = Data(events, name);
			foreach (var key in path) value = value.GetProperty(key);
			return value.GetInt64();
		}

		public static string Str(JsonElement events, string name, string key) { return Data(events, name).GetProperty(key).GetString(); }

		/// <summary>Signs out as the client does, by closing the connection.</summary>
		public void Dispose()
		{
			try { _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(5000); } catch (AggregateException) { }
			_socket.Dispose();
		}
	}
}
