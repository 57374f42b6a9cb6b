// Stand-in game server: the heroes (the client's Customer) with their equipment (CustomerEquipment).
using System.Collections.Generic;

namespace GameServer
{
	public class Equip
	{
		public string U;   // item uid or null
		public long Q;     // quality
		public bool B;     // broken

		public Dictionary<string, object> ToClient() { return new Dictionary<string, object> { { "u", U }, { "q", Q }, { "b", B } }; }
	}

	/// <summary>
	/// Every customer of the static data is listed (the modifier's "heroes" tells which are
	/// unlocked). QuestAt is negative while away on a quest; NextQuestAt (ms) ends the rest or healing.
	/// </summary>
	public class Hero
	{
		public static readonly string[] EquipSlots = { "wp", "bd", "ht", "gv", "bt", "us", "jw" };

		public string Uid;
		public long Level = 1, Xp;
		public string Type = "hero";
		public double Affinity;
		public long Served, Story, QuestAt;
		public bool Injured;
		public long NextQuestAt;
		public Dictionary<string, Equip> Equipment = new Dictionary<string, Equip>();

		public Equip Slot(string key)
		{
			if (!Equipment.TryGetValue(key, out Equip e)) Equipment[key] = e = new Equip();
			return e;
		}

		public Dictionary<string, object> ToClient(long now)
		{
			var d = new Dictionary<string, object>
			{
				{ "uid", Uid }, { "level", Level }, { "xp", Xp }, { "type", Type }, { "affinity", Affinity },
				{ "served", Served }, { "story", Story }, { "questAt", QuestAt }, { "inj", Injured },
				{ "secondsToQuest", Clock.SecondsIn(NextQuestAt, now) },
			};
			// Every equipment object must be there: the client builds its equipment table from them.
			foreach (string key in EquipSlots) d[key] = Slot(key).ToClient();
			return d;
		}
	}
}
