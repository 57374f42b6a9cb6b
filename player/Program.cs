// The start of the game on this machine. It does the engine's part and no more: it makes the scene's root
// objects (Bootstrap and the managers that the code finds with FindObjectOfType), runs the frame loop, and
// reads typed commands from standard input, one per line:
//   screen              prints the active UI: names, texts, buttons, toggles, input fields and images
//   click NAME [N]      presses the active object of that name ("a/b" narrows it by its parent), or the Nth of them (from 1, as drawn)
//   type NAME TEXT      fills the input field of that name and ends the edit (a slider: drags it to the number)
//   drag NAME TARGET    in the shop's world: presses on NAME, moves onto TARGET and releases (a module onto a floor cell)
//   wait SECONDS        lets the game run that long
//   quit                ends through the game's own shutdown
// Each command's output ends with a line "--". The log goes to standard error.
// Options: --server ADDRESS --data ADDRESS [--chat ADDRESS] [--device-id ID] [--prefs FILE] [--build N]
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace Player
{
	static class Program
	{
		const float FrameSeconds = 1f / 30f;

		/// <summary>Standard output, kept for the commands' answers; anything else printed goes to the log.</summary>
		public static System.IO.TextWriter Out;

		static int Main(string[] args)
		{
			CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			Out = Console.Out;
			Console.SetOut(Console.Error);
			var options = Options.Parse(args);
			if (options == null)
			{
				Console.Error.WriteLine("usage: Player --server ws://127.0.0.1:PORT --data DATA_ADDRESS [--chat ADDRESS] [--device-id ID] [--prefs FILE] [--build N]");
				return 2;
			}
			Scene.Build(options);
			return Run();
		}

		static int Run()
		{
			var lines = new BlockingCollection<string>();
			var reader = new Thread(() =>
			{
				string line;
				while ((line = Console.In.ReadLine()) != null) lines.Add(line);
				lines.Add("quit");
			}) { IsBackground = true };
			reader.Start();

			var clock = Stopwatch.StartNew();
			double next = 0, waitUntil = 0;
			bool waiting = false;
			while (true)
			{
				if (waiting && clock.Elapsed.TotalSeconds >= waitUntil)
				{
					waiting = false;
					Done();
				}
				if (!waiting && lines.TryTake(out var line))
				{
					var command = Commands.Parse(line);
					if (command.name == "quit")
					{
						Commands.Quit();
						Out.WriteLine("bye");
						Done();
						return 0;
					}
					if (command.name == "wait")
					{
						waiting = true;
						waitUntil = clock.Elapsed.TotalSeconds + command.seconds;
					}
					else
					{
						// As the engine's event system does, an error in what the click set off is logged and the game goes on.
						try { Commands.Execute(command); }
						catch (Exception e) { UnityEngine.Debug.LogException(e); }
						Done();
					}
				}
				UnityEngine.Headless.Engine.Step(FrameSeconds);
				next += FrameSeconds;
				var ahead = next - clock.Elapsed.TotalSeconds;
				if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
				else if (ahead < -1) next = clock.Elapsed.TotalSeconds;
			}
		}

		static void Done()
		{
			Out.WriteLine("--");
			Out.Flush();
		}
	}
}
