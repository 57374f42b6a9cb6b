// Stand-in game server: the workers (the client's Worker) and the employee slots that hire them (Employee).
using System.Collections.Generic;

namespace GameServer
{
	/// <summary>Every worker of the static data is listed; Disciplines holds its current points (from its data at first).</summary>
	public class Worker
	{
		public string Uid;
		public long Level = 1, Xp;
		public long Free;      // discipline points not yet spent
		public long Earned;
		public Dictionary<string, long> Disciplines = new Dictionary<string, long>();

		public Dictionary<string, object> ToClient()
		{
			var d = new Dictionary<string, object> { { "uid", Uid }, { "level", Level }, { "xp", Xp }, { "free", Free }, { "earned", Earned } };
			foreach (string disc in StaticData.Disciplines) d[disc] = Disciplines.GetValueOrDefault(disc);
			return d;
		}
	}

	/// <summary>An employee slot: Uid is the hired worker or null.</summary>
	public class Employee
	{
		public long Index;
		public string Uid;
		public bool Locked;
		public long EndsAt;   // ms, 0 for none

		public Dictionary<string, object> ToClient(long now)
		{
			return new Dictionary<string, object>
			{
				{ "index", Index }, { "uid", Uid }, { "locked", Locked }, { "endsAt", EndsAt }, { "secondsEndIn", Clock.SecondsIn(EndsAt, now) },
			};
		}
	}
}
