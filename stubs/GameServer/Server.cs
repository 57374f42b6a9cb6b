// Stand-in game server: the shared state (static data, players, live sessions), the one-second tick and the log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GameServer
{
	public static class Server
	{
		/// <summary>Every command and every tick runs under this lock, so state changes never overlap.</summary>
		public static readonly object Lock = new object();
		public static StaticData Data;
		public static Store Store = new Store();
		public static string StateFile;
		public static readonly Random Random = new Random();

		static readonly Dictionary<string, Session> _live = new Dictionary<string, Session>();
		static string _lastSaved;
		static Timer _timer;

		/// <summary>The session a player is signed in on, or null while offline.</summary>
		public static Session LiveSession(string playerId)
		{
			return playerId != null && _live.TryGetValue(playerId, out Session s) ? s : null;
		}

		public static IEnumerable<Session> LiveSessions { get { return _live.Values.ToList(); } }

		/// <summary>Binds a player to a session; a session already holding the player is closed as a duplicate login (4002).</summary>
		public static void Attach(Session session, Player player)
		{
			if (session.Player != null && session.Player != player) Detach(session);
			Session old = LiveSession(player.Id);
			if (old != null && old != session)
			{
				Log("player {0} signed in again: closing its other session", player.Id);
				old.Player = null;
				old.Close(4002, "duplicate login");
			}
			session.Player = player;
			_live[player.Id] = session;
		}

		public static void Detach(Session session)
		{
			Player p = session.Player;
			if (p == null) return;
			if (LiveSession(p.Id) == session) _live.Remove(p.Id);
			p.SignOutAt = Clock.Now;
			session.Player = null;
		}

		public static void StartTick()
		{
			_timer = new Timer(_ => Tick(), null, 1000, 1000);
		}

		/// <summary>Once a second: every [Tick] method runs for every signed-in session, then the state is saved if it changed.</summary>
		static void Tick()
		{
			lock (Lock)
			{
				long now = Clock.Now;
				foreach (Session s in LiveSessions)
				{
					if (s.Player != null) s.RunTicks(now);
				}
				Save();
			}
		}

		/// <summary>Writes the state file (when one was given) if anything changed since the last write.</summary>
		public static void Save()
		{
			if (StateFile == null) return;
			try
			{
				string text = Store.Serialize();
				if (text == _lastSaved) return;
				Store.WriteFile(StateFile, text);
				_lastSaved = text;
			}
			catch (Exception e)
			{
				Log("cannot save {0}: {1}", StateFile, e.Message);
			}
		}

		public static void Log(string format, params object[] args)
		{
			Console.WriteLine("[{0:HH:mm:ss.fff}] {1}", DateTime.Now, args.Length == 0 ? format : string.Format(format, args));
		}
	}
}
