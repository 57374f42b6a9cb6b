// Stand-in game server: building the events of replies and pushes, and the clock.
using System;
using System.Collections.Generic;

namespace GameServer
{
	/// <summary>
	/// An event on the wire is {"event": ClassName, "data": {...}}; data is always an object (the
	/// client skips an entry whose data is not). Integers go as long, fractions as double.
	/// </summary>
	public static class Events
	{
		public static Dictionary<string, object> Ev(string name, Dictionary<string, object> data = null)
		{
			return new Dictionary<string, object> { { "event", name }, { "data", data ?? new Dictionary<string, object>() } };
		}

		/// <summary>A dictionary from key, value pairs: D("gold", 10L, "tGold", 20L).</summary>
		public static Dictionary<string, object> D(params object[] keyValues)
		{
			var d = new Dictionary<string, object>();
			for (int i = 0; i + 1 < keyValues.Length; i += 2) d[(string)keyValues[i]] = keyValues[i + 1];
			return d;
		}

		// The absolute values the client sets from its *ChangeEvents.
		public static Dictionary<string, object> Gold(Player p) { return Ev("GoldChangeEvent", D("gold", p.Gold, "tGold", p.AchStats.GetValueOrDefault("gold"))); }
		public static Dictionary<string, object> Gems(Player p) { return Ev("GemsChangeEvent", D("gems", p.Gems)); }
		public static Dictionary<string, object> Energy(Player p) { return Ev("EnergyChangeEvent", D("energy", p.Energy)); }
		/// <summary>The whole modifier again, recomputed from the player's state (UpdateFullModifierEvent replaces it).</summary>
		public static Dictionary<string, object> FullModifier(Player p) { return Ev("UpdateFullModifierEvent", Modifier.Compute(p)); }
	}

	public static class Clock
	{
		/// <summary>Milliseconds since the Unix epoch: the unit of every stored time.</summary>
		public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }

		/// <summary>
		/// A stored time as the client's FieldTime reads it: seconds from now (FieldTime.Set adds them
		/// to DateTime.Now), negative once past; 0 for "never" (0).
		/// </summary>
		public static long SecondsIn(long atMs, long now)
		{
			if (atMs == 0) return 0;
			return (long)Math.Ceiling((atMs - now) / 1000.0);
		}

		/// <summary>A stored time as a date the client's Convert.ToDateTime reads (ISO 8601, UTC); "never" (0) is the epoch, before any other.</summary>
		public static string Text(long atMs)
		{
			return DateTimeOffset.FromUnixTimeMilliseconds(atMs).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
