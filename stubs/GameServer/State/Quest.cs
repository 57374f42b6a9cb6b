// Stand-in game server: a quest slot of the tavern (the client's Quest).
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
	/// <summary>
	/// Type "story" or "adventure"; State null, "done" or "ack"; Party the hero uids; Status one
	/// HeroStatus object per hero (liv, wp..jw, l, x) as the client reads it.
	/// </summary>
	public class Quest
	{
		public long Index;
		public bool Locked;
		public string Uid, Type, State;
		public long Begin, End, CompleteAt;
		public bool Boss;
		public List<string> Party = new List<string>();
		public List<Dictionary<string, object>> Status = new List<Dictionary<string, object>>();

		public Dictionary<string, object> ToClient(long now)
		{
			return new Dictionary<string, object>
			{
				{ "index", Index }, { "locked", Locked }, { "uid", Uid }, { "type", Type },
				{ "begin", Begin }, { "end", End }, { "boss", Boss },
				{ "secondsCompletedIn", Clock.SecondsIn(CompleteAt, now) }, { "state", State },
				{ "party", Party.Cast<object>().ToList() }, { "status", Status.Cast<object>().ToList() },
			};
		}
	}
}
