using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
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

		public Program(string dll, string workingDir, params string[] args)
		{
			var info = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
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

		public string Address { get { return "ws://127.0.0.1:" + Port; } }
		/// <summary>The server's log (what it printed).</summary>
		public string Log { get { return _program.Output + _program.Log; } }

		public void Dispose() { _program.Dispose(); }
	}

	/// <summary>One player's game: player/ in its own folder (its own PlayerPrefs), typed commands in, screens out.</summary>
	public sealed class Client : IDisposable
	{
		readonly Program _program;
		public readonly string Folder = Directory.CreateTempSubdirectory("player").FullName;

		public Client(Server server, string deviceId = null, int build = 0, string data = null)
		{
			var args = new List<string> { "--server", server.Address, "--chat", server.Address + "/chat", "--data", data ?? Repo.Data, "--build", build.ToString() };
			if (deviceId != null) { args.Add("--device-id"); args.Add(deviceId); }
			_program = new Program("Player.dll", Folder, args.ToArray());
		}

		/// <summary>Runs one typed command and gives what it printed.</summary>
		public string Do(string command, double seconds = 60)
		{
			_program.Send(command);
			var lines = _program.ReadUntil(l => l == "--", seconds);
			lines.RemoveAt(lines.Count - 1);
			return string.Join("\n", lines);
		}

		public string Screen() { return Do("screen"); }

		/// <summary>Lets the game run until the screen shows the text, and gives that screen.</summary>
		public string WaitFor(string text, double seconds = 30)
		{
			var deadline = DateTime.UtcNow.AddSeconds(seconds);
			string screen;
			while (!(screen = Screen()).Contains(text))
			{
				if (DateTime.UtcNow > deadline)
					throw new Xunit.Sdk.XunitException("the screen never showed \"" + text + "\":\n" + screen + "\nlog:\n" + Program.Tail(Log));
				Do("wait 0.3");
			}
			return screen;
		}

		public string Log { get { return _program.Log; } }

		/// <summary>Signs in with this device's id from the dev options screen and waits for the workshop.</summary>
		public string SignIn()
		{
			WaitFor("buttonDeviceId");
			Do("click buttonDeviceId");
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

		/// <summary>Quits through the game's own shutdown; true when the program ended by itself.</summary>
		public bool Quit()
		{
			_program.Send("quit");
			return _program.WaitForExit(20000) && _program.ExitCode == 0;
		}

		public void Dispose() { _program.Dispose(); }
	}
}
