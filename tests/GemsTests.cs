/*
 * Tests of the gem store, the daily gem payout, promotions shown at sign-in and receipt checks,
 * run mostly by typing commands into a player's game and reading the screen text it prints back.
 * Most tests share the class fixture's server; one builds its own server from an edited player,
 * and one speaks the server's protocol directly over a websocket. InProcessClient runs the player
 * program's entry point on a thread inside this process, so a test can set a static hook before a
 * purchase. It redirects the process-wide console and working folder, so only one may exist at a
 * time, and its Dispose puts them back. Its Do queues a command as a line of input, then takes the
 * printed lines up to the "--" that ends that answer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
	public class GemsTests : IClassFixture<Server>
	{
		readonly Server _server;
		public GemsTests(Server server) { _server = server; }

		[Fact]
		public void TheGemStoreShowsThePricesOfTheStaticDataAndABuyGrantsNothingWhileBillingIsUnavailable()
		{
			using var client = new Client(_server, "gems-store");
			client.SignIn();
			client.Do("click buttonGems");
			var store = client.WaitFor("Gem store");
			Assert.Contains("gemsText \"550\"", store);
			Assert.Contains("priceText \"$9.99<size=-10>USD\"", store);

			client.Do("click selectionButton 5");   // pack2
			client.Do("wait 1");
			// A second after the buy, the gem count still shows 30: the purchase granted no gems.
			Assert.Contains("textGems \"30\"", client.Screen());

			// A starter pack before the first worker is unlocked: the store explains instead of buying.
			client.Do("click exitButton");
			client.Do("click buttonGems");
			client.WaitFor("Gem store");
			client.Do("click selectionButton 1");
			Assert.Contains("Finish the tutorial and unlock a worker to buy packs.", client.WaitFor("Not yet"));
			// No receipt ever went to the server for verification.
			Assert.DoesNotContain("VerifyGooglePlayReceipt", client.Log);
			Assert.True(client.Quit());
		}

		[Fact]
		public void WithoutEnoughGemsThePlayerIsOfferedToBuyGemsButNoFreeOffer()
		{
			using var client = new Client(_server, "gems-missing");
			client.SignIn();
			client.SkipTutorials();
			// Taking 30 gems leaves zero, as the next wait confirms, so any gem purchase falls
			// short.
			client.Cheat("give(gems,-30)");
			client.WaitFor("textGems \"0\"");
			client.Do("click CraftingSlotControl2/button");
			client.WaitFor("BuyWithGemsCraftSlotButton");
			client.Do("click BuyWithGemsCraftSlotButton");
			var popup = client.WaitFor("Not enough gems");
			Assert.Contains("buttonText \"Get gems\"", popup);
			Assert.DoesNotContain("Free gems", popup);
			client.Do("click positiveButton");
			Assert.DoesNotContain("priceText \"Free\"", client.WaitFor("Gem store"));
			Assert.True(client.Quit());
		}

		[Fact]
		public void AGemFountainGivenByACheatPaysOneDaysGemsAtTheNextSignInAndNoMoreThatDay()
		{
			// Each block starts a fresh player process with the same device id, so every sign-in
			// finds the same player; quitting between blocks makes each sign-in a new one.
			using (var client = new Client(_server, "gems-fountain"))
			{
				client.SignIn();
				client.Cheat("give(offer0,1)");
				Assert.True(client.Quit());
			}
			using (var client = new Client(_server, "gems-fountain"))
			{
				client.SignIn();
				var popup = client.WaitFor("DailyGemsPopupControl(Clone)");
				Assert.Contains("gems \"x100\"", popup);
				client.Do("click okButton");
				client.Gone("DailyGemsPopupControl(Clone)");
				// The 30 gems held before plus the fountain's 100 make 130.
				client.WaitFor("textGems \"130\"");
				// Another fountain while this one runs: the store asks first, with the days left.
				client.Do("click buttonGems");
				client.WaitFor("Gem store");
				client.Do("click selectionButton 2");
				client.WaitFor("Your gem fountain still runs for 29 days. Buy another?");
				Assert.True(client.Quit());
			}
			using (var client = new Client(_server, "gems-fountain"))
			{
				client.SignIn();
				// Three seconds give a second payout popup time to appear; the count staying at
				// 130 shows nothing more was paid that day.
				client.Do("wait 3");
				var screen = client.Screen();
				Assert.DoesNotContain("DailyGemsPopupControl", screen);
				Assert.Contains("textGems \"130\"", screen);
				Assert.True(client.Quit());
			}
		}

		[Fact]
		public void APlayerOfLevelFiveSeesTheValidPromotionsAtSignInAndOneOpensTheViewItNames()
		{
			using (var client = new Client(_server, "gems-news"))
			{
				client.SignIn();
				client.Do("wait 2");
				Assert.DoesNotContain("promotionsPrefab", client.Screen());   // below level 5: no news
				// 2000 xp lifts the player to level 5, so the next session's sign-in qualifies for
				// the news.
				client.Cheat("give(xp,2000)");
				client.WaitFor("fameLevel \"5\"");
				Assert.True(client.Quit());
			}
			using (var client = new Client(_server, "gems-news"))
			{
				client.SignIn();
				client.WaitFor("promotionsPrefab(Clone)");
				client.Do("wait 0.5");
				var news = client.Screen();
				Assert.Single(System.Text.RegularExpressions.Regex.Matches(news, "title \"Gem fountain\""));   // one template an entry
				Assert.Contains("title \"Community\"", news);
				Assert.DoesNotContain("Winter sale", news);   // past its end
				client.Do("click PromotionTemplateForum(Clone)/action");
				// The community entry's action only opens a link, so the log is the one place it
				// shows.
				client.WaitForLog("Application.OpenURL https://promotions-data.example/forum");
				client.Do("click PromotionTemplateGems(Clone)/action");
				client.WaitFor("Gem store");
				Assert.True(client.Quit());
			}
		}

		[Fact]
		public void OnAReleaseBuildTheNewsWaitAnHourAfterShowingInAnyTimeZone()
		{
			const string device = "gems-news-zone";
			// The player is made by a sign-in on a first server, then edited to level 5 with the
			// tutorial flags this array sets, and this test's own server starts from it; the using
			// disposes that server at the end.
			using var server = Server.WithPlayer("web_" + device, player =>
			{
				player["Level"] = 5;
				player["Tutorials"]["Words"] = new System.Text.Json.Nodes.JsonArray(-2, 63, 0, 0, 0, 0, 0, 0);
			});
			// Both runs share one prefs file, so what the first run stores carries into the
			// second.
			var data = Repo.ReleaseData(server);
			string prefs = Path.Combine(Directory.CreateTempSubdirectory("prefs").FullName, "PlayerPrefs.json");
			// Five hours behind UTC, where the next showing (kept in UTC) read as local time would be past.
			using (var client = new Client(server, device, build: 7, data: data, prefs: prefs, timeZone: "Etc/GMT+5"))
			{
				client.WaitFor("buttonStart");
				client.Do("click buttonStart");
				client.WaitFor("promotionsPrefab(Clone)");
				Assert.True(client.Quit());
			}
			// A raw connection grants the fountain between the two runs without starting a client.
			using (var raw = Raw.Device(server, "web_" + device)) raw.Cheat("give(offer0,1)");
			using (var client = new Client(server, device, build: 7, data: data, prefs: prefs, timeZone: "Etc/GMT+5"))
			{
				client.WaitFor("buttonStart");
				client.Do("click buttonStart");
				// The daily gems come after the news, once no window is open.
				Assert.DoesNotContain("promotionsPrefab", client.WaitFor("DailyGemsPopupControl(Clone)"));
				Assert.True(client.Quit());
			}
		}

		[Fact]
		public void AStorePurchaseGoesToTheServerWhichRefusesTheReceiptAndTheClientShowsWhy()
		{
			// Only this test's own call makes the billing stand-in complete a purchase: player/ runs in
			// this process, where the hook is set.
			GoogleIAB.testCompletePurchase = sku => new GooglePurchase { originalJson = "{\"orderId\":\"test-order-1\",\"productId\":\"" + sku + "\"}", signature = "unsigned", developerPayload = "" };
			// The finally clears the static hook, so no later test in this process completes a
			// purchase by accident.
			try
			{
				using var client = new InProcessClient(_server, "gems-receipt");
				client.SignIn();
				client.Do("click buttonGems");
				client.WaitFor("Gem store");
				client.Do("click selectionButton 4");   // pack1
				var screen = client.WaitFor("can't be verified");
				Assert.Contains("The purchase of pack1 can't be verified", screen);
				// The refused receipt leaves the gems at 30.
				Assert.Contains("textGems \"30\"", screen);
				Assert.Contains("\"command\":\"VerifyGooglePlayReceipt\"", client.Log);
				// Nothing is consumed, so the refused purchase is never used up on the billing
				// side.
				Assert.DoesNotContain("Consume id", client.Log);
			}
			finally
			{
				GoogleIAB.testCompletePurchase = null;
			}
		}

		[Fact]
		public void TheServerRefusesEveryReceiptWithItsReasonAndGrantsNothing()
		{
			// Frames holding "isLoop" are pushes, not replies, and are skipped, so each Ask takes
			// the reply to its own command, waiting at most 10 seconds.
			var replies = new BlockingCollection<string>();
			using var ws = new WebSocketSharp.WebSocket(_server.Address);
			ws.OnMessage += (s, e) => { if (!e.Data.Contains("\"isLoop\"")) replies.Add(e.Data); };
			ws.Connect();
			string Ask(string command)
			{
				ws.Send(command);
				Assert.True(replies.TryTake(out string reply, 10000), "no reply to " + command);
				return reply;
			}

			// Authorize has to come first; the receipt commands run as the player it signs in.
			Assert.Contains("SignInEvent", Ask("{\"command\":\"Authorize\",\"authType\":\"device\",\"deviceId\":\"gems-receipts\",\"version\":\"v0.0.00000\"}"));
			// An unknown product, a json field that isn't JSON, and an iTunes receipt: each has
			// its own refusal text.
			var answers = new[]
			{
				Ask("{\"command\":\"VerifyGooglePlayReceipt\",\"json\":\"{\\\"orderId\\\":\\\"o1\\\",\\\"productId\\\":\\\"offer9\\\"}\",\"signature\":\"s\",\"payload\":null}"),
				Ask("{\"command\":\"VerifyGooglePlayReceipt\",\"json\":\"not a receipt\",\"signature\":\"s\",\"payload\":\"\"}"),
				Ask("{\"command\":\"VerifyITunesReceipt\",\"receipt\":\"ewoJInNpZ25hdHVyZSIgPSAi\"}"),
			};
			Assert.Contains("Unknown product: offer9.", answers[0]);
			Assert.Contains("The receipt can't be read", answers[1]);
			Assert.Contains("can't ask the App Store", answers[2]);
			// Whatever the reason, no answer completes the purchase or changes the gems.
			foreach (var answer in answers)
			{
				Assert.Contains("\"completed\":false", answer);
				Assert.DoesNotContain("GemsChangeEvent", answer);
			}
		}
	}

	/// <summary>
	/// player/ run from its own Main inside this test's process (its own folder, its standard input and
	/// output in place of the console's), so that a test's own call may set a static of the stand-ins,
	/// which no start command can. One at a time: the engine's state is the process's.
	/// </summary>
	sealed class InProcessClient : Game
	{
		readonly BlockingCollection<string> _input = new BlockingCollection<string>();
		readonly LineWriter _output = new LineWriter();
		readonly StringWriter _log = new StringWriter();
		/// <summary>
		/// Field initializers run before the constructor body, so these hold the console and folder
		/// from before the redirection below.
		/// </summary>
		readonly TextReader _oldIn = Console.In;
		readonly TextWriter _oldOut = Console.Out, _oldError = Console.Error;
		readonly string _oldFolder = Directory.GetCurrentDirectory();
		readonly Thread _thread;
		public readonly string Folder = Directory.CreateTempSubdirectory("player").FullName;

		public InProcessClient(Server server, string deviceId)
		{
			// The program writes its files into the current folder, so it gets a temporary folder
			// of its own.
			Directory.SetCurrentDirectory(Folder);
			Console.SetIn(new QueueReader(_input));
			Console.SetOut(_output);
			Console.SetError(TextWriter.Synchronized(_log));
			MethodInfo main = Assembly.Load("Player").EntryPoint;
			var args = new[] { "--server", server.Address, "--data", Repo.Data, "--device-id", deviceId };
			// A background thread cannot keep the test process alive if the program never returns.
			_thread = new Thread(() => main.Invoke(null, new object[] { args })) { IsBackground = true };
			_thread.Start();
		}

		public override string Log { get { lock (_log) return _log.ToString(); } }

		public override string Do(string command, double seconds = 60)
		{
			// The command wakes the program's ReadLine; the answer is every line printed before
			// the next "--".
			_input.Add(command);
			return _output.ReadUntilEnd(seconds, () => Program.Tail(Log));
		}

		public override void Dispose()
		{
			// The thread gets up to 20 seconds to end after "quit"; the console and folder are
			// restored whether or not it did.
			_input.Add("quit");
			_thread.Join(20000);
			Console.SetIn(_oldIn);
			Console.SetOut(_oldOut);
			Console.SetError(_oldError);
			Directory.SetCurrentDirectory(_oldFolder);
		}

		class QueueReader : TextReader
		{
			readonly BlockingCollection<string> _lines;
			public QueueReader(BlockingCollection<string> lines) { _lines = lines; }
			/// <summary>
			/// Take blocks until Do adds a command, so the program waits for input as it would at a
			/// console.
			/// </summary>
			public override string ReadLine() { return _lines.Take(); }
		}

		/// <summary>What player/ prints, in lines; each command's answer ends with "--".</summary>
		class LineWriter : TextWriter
		{
			readonly List<string> _lines = new List<string>();
			readonly StringBuilder _current = new StringBuilder();
			public override Encoding Encoding { get { return Encoding.UTF8; } }

			/// <summary>
			/// The TextWriter base routes its other writes through Write(char), so each character
			/// passes here; a newline completes a line and wakes ReadUntilEnd, and a carriage
			/// return is dropped so CRLF and LF give the same lines.
			/// </summary>
			public override void Write(char value)
			{
				lock (_lines)
				{
					if (value == '\n') { _lines.Add(_current.ToString()); _current.Clear(); Monitor.PulseAll(_lines); }
					else if (value != '\r') _current.Append(value);
				}
			}

			public string ReadUntilEnd(double seconds, Func<string> log)
			{
				var deadline = DateTime.UtcNow.AddSeconds(seconds);
				lock (_lines)
				{
					int end;
					// Monitor.Wait releases the lock while waiting, so Write can add lines
					// meanwhile; the loop checks again after each wake.
					while ((end = _lines.IndexOf("--")) < 0)
					{
						var left = deadline - DateTime.UtcNow;
						if (left <= TimeSpan.Zero) throw new TimeoutException("no answer came in time:\n" + string.Join("\n", _lines) + "\nlog:\n" + log());
						Monitor.Wait(_lines, left);
					}
					var answer = string.Join("\n", _lines.GetRange(0, end));
					// The answer's lines and its "--" are removed, but later lines stay for the
					// next command: from ["a", "b", "--", "c"] it returns "a\nb" and leaves ["c"].
					_lines.RemoveRange(0, end + 1);
					return answer;
				}
			}
		}
	}
}
