// Stand-in game server: a timed slot (crafting slots and the module upgrade slot; the client's Slot).
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
	public class FusionPart
	{
		public string U;
		public long Q;
	}

	/// <summary>
	/// Type is null (free), "item", "module", "fusion" or "item_refinement". Begin and End are the ms
	/// times the session starts and ends (the client's progress bar reads End - Begin,
	/// CraftingSlotControl), CompleteAt the ms time it is done (sent as secondsCompletedIn).
	/// </summary>
	public class Slot
	{
		public long Index;
		public string Uid, Type;
		public long Quality;
		public bool Locked, Auto, UsingAuto;
		public long Begin, End, PausedAt, CompleteAt;
		public List<FusionPart> FusionItems = new List<FusionPart>();
		// Handlers/Crafting.cs: what a craft took (given back on cancel), and the last item stored
		// from this slot (UpgradeLastStoredItem).
		public Dictionary<string, long> UsedResources = new Dictionary<string, long>();
		public List<FusionPart> UsedItems = new List<FusionPart>();
		public string LastUid;
		public long LastQuality;

		public bool IsFree { get { return Uid == null && Type == null && !Locked; } }

		public void Clear()
		{
			Uid = null; Type = null; Quality = 0; UsingAuto = false;
			Begin = 0; End = 0; PausedAt = 0; CompleteAt = 0;
			FusionItems.Clear();
			UsedResources.Clear(); UsedItems.Clear();
		}

		public Dictionary<string, object> ToClient(long now)
		{
			return new Dictionary<string, object>
			{
				{ "index", Index }, { "uid", Uid }, { "type", Type }, { "quality", Quality },
				{ "locked", Locked }, { "auto", Auto }, { "uAuto", UsingAuto },
				{ "begin", Begin }, { "end", End }, { "pausedAt", PausedAt },
				{ "secondsCompletedIn", Clock.SecondsIn(CompleteAt, now) },
				{ "fItems", FusionItems.Select(f => (object)new Dictionary<string, object> { { "u", f.U }, { "q", f.Q } }).ToList() },
			};
		}
	}
}
