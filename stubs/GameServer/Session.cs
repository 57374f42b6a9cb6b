// Stand-in game server: one client connection; commands are dispatched by name to the [Command] methods of the Handlers/ files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace GameServer
{
	/// <summary>
	/// Marks a method of Session as the handler of a command: void Name(Command c). The command name
	/// is the method's name unless given. Anonymous handlers also run before a sign-in.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class CommandAttribute : Attribute
	{
		public string Name;
		public bool Anonymous;
		public CommandAttribute(string name = null) { Name = name; }
	}

	/// <summary>Marks a method of Session run once a second for each signed-in session, and right after a sign-in: void Name(long now).</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class TickAttribute : Attribute { }

	/// <summary>A command as received: {"command": Name, ...Args}.</summary>
	public class Command
	{
		public string Name;
		public Dictionary<string, object> Args;

		public bool Has(string key) { return Args.ContainsKey(key); }
		public object Get(string key) { return Args.GetValueOrDefault(key); }
		public string Str(string key) { return Json.Str(Get(key)); }
		public long Long(string key) { return Json.Long(Get(key)); }
		public double Double(string key) { return Json.Double(Get(key)); }
		public bool Bool(string key) { return Json.Bool(Get(key)); }
		public List<object> List(string key) { return Get(key) as List<object> ?? new List<object>(); }
		public Dictionary<string, object> Dict(string key) { return Get(key) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
	}

	/// <summary>
	/// The client sends one command at a time and counts every frame without "isLoop" as the answer
	/// to its command in flight: so each command gets exactly one reply frame {"events":[...]} holding
	/// all the events it caused (an empty list when none, also for an unknown command or a failed
	/// handler), and every unasked frame (Push) carries "isLoop":true.
	/// </summary>
	public partial class Session : Connection
	{
		static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>();
		static readonly List<MethodInfo> Ticks = new List<MethodInfo>();

		static Session()
		{
			foreach (MethodInfo m in typeof(Session).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				var cmd = m.GetCustomAttribute<CommandAttribute>();
				if (cmd != null) Commands.Add(cmd.Name ?? m.Name, m);
				if (m.GetCustomAttribute<TickAttribute>() != null) Ticks.Add(m);
			}
		}

		/// <summary>The signed-in player, null before Authorize.</summary>
		public Player Player;
		public StaticData Data { get { return Server.Data; } }

		List<object> _reply;

		/// <summary>Adds an event to the reply of the command being handled.</summary>
		public void Emit(string eventName, Dictionary<string, object> data = null)
		{
			_reply.Add(Events.Ev(eventName, data));
		}

		/// <summary>Adds ready events (built with Events.Ev) to the reply of the command being handled.</summary>
		public void Emit(params Dictionary<string, object>[] events)
		{
			_reply.AddRange(events);
		}

		/// <summary>Sends events unasked ("isLoop"), e.g. from a tick.</summary>
		public void Push(params Dictionary<string, object>[] events)
		{
			if (events.Length == 0) return;
			SendText(Json.Write(new Dictionary<string, object> { { "isLoop", true }, { "events", events.ToList() } }));
		}

		protected override void OnOpen()
		{
			Server.Log("connection {0} opened", ID);
		}

		protected override void OnClose(ushort code)
		{
			lock (Server.Lock)
			{
				Server.Log("connection {0} closed ({1}){2}", ID, code, Player != null ? " player " + Player.Id : "");
				Server.Detach(this);
				Server.Save();
			}
		}

		protected override void OnMessage(string text)
		{
			lock (Server.Lock)
			{
				Handle(text);
				Server.Save();
			}
		}

		void Handle(string text)
		{
			_reply = new List<object>();
			Command c = null;
			Player before = Player;
			try
			{
				var args = text == null ? null : Json.Parse(text) as Dictionary<string, object>;
				if (args == null) throw new FormatException("not a JSON object");
				c = new Command { Name = Json.Str(args.GetValueOrDefault("command")), Args = args };
			}
			catch (FormatException ex)
			{
				Server.Log("<- unreadable frame ({0}): {1}", ex.Message, text);
			}

			if (c != null)
			{
				if (c.Name == null || !Commands.TryGetValue(c.Name, out MethodInfo handler))
				{
					Server.Log("<- {0}: unknown command, empty reply: {1}", c.Name, text);
				}
				else if (Player == null && !handler.GetCustomAttribute<CommandAttribute>().Anonymous)
				{
					Server.Log("<- {0}: not signed in, empty reply", c.Name);
				}
				else
				{
					try
					{
						handler.Invoke(this, new object[] { c });
						// Achievement totals follow what the command changed (Handlers/Neighbours.cs); a sign-in's answer carries them already.
						if (Player != null && Player == before) Emit(AchievementEvents().ToArray());
					}
					catch (TargetInvocationException ex)
					{
						Server.Log("<- {0}: handler failed, empty reply: {1}", c.Name, ex.InnerException);
						_reply.Clear();
					}
				}
			}

			var events = _reply;
			_reply = null;
			Server.Log("<- {0} -> [{1}]", c?.Name, string.Join(", ", events.Cast<Dictionary<string, object>>().Select(x => x["event"])));
			SendText(Json.Write(new Dictionary<string, object> { { "events", events } }));
			// What is due at a sign-in (daily gems...) follows its answer at once, not a second later.
			if (Player != null && Player != before) RunTicks(Clock.Now);
		}

		/// <summary>Runs the [Tick] methods for this session.</summary>
		public void RunTicks(long now)
		{
			foreach (MethodInfo tick in Ticks)
			{
				try
				{
					tick.Invoke(this, new object[] { now });
				}
				catch (TargetInvocationException ex)
				{
					Server.Log("tick {0} failed: {1}", tick.Name, ex.InnerException);
				}
			}
		}

		void SendText(string text)
		{
			Send(text);
		}
	}
}
