// Stand-in game server: an inventory item of a player (the client's InventoryItem).
using System.Collections.Generic;

namespace GameServer
{
	/// <summary>
	/// One item uid: the count held at each quality 0..5, the recipe state and the item's own
	/// modifiers (price, craft time factor, resources modified by its unlocks).
	/// </summary>
	public class Item
	{
		public string Uid;
		public long[] Q = new long[6];             // q, q1..q5: count held per quality
		public bool[] Disabled = new bool[6];      // disQ0..disQ5
		public bool CanCraft;                      // recipe known
		public long Crafted, Sold, Traded;
		public long Level;                         // unlock levels reached (0..5)
		public double BTime = 1.0;                 // craft time factor (the client multiplies its time by it)
		public long Price;                         // current price (unlocks may raise it)
		public long MinQuality;
		public bool Favorite;
		public Dictionary<string, object> ModifiedResources = new Dictionary<string, object>(); // mRes: uid -> long
		public Dictionary<string, object> Powers = new Dictionary<string, object>();            // mPwr
		public long LastCraft;                     // ms
		public long UnlockDate;                    // ms

		public long Total()
		{
			long n = 0;
			foreach (long q in Q) n += q;
			return n;
		}

		public Dictionary<string, object> ToClient()
		{
			var d = new Dictionary<string, object> { { "uid", Uid }, { "q", Q[0] } };
			for (int i = 1; i < 6; i++) d["q" + i] = Q[i];
			for (int i = 0; i < 6; i++) d["disQ" + i] = Disabled[i];
			d["canCraft"] = CanCraft;
			d["crafted"] = Crafted;
			d["sold"] = Sold;
			d["traded"] = Traded;
			d["level"] = Level;
			d["bTime"] = BTime;
			d["price"] = Price;
			d["mQual"] = MinQuality;
			d["isFav"] = Favorite;
			d["mRes"] = ModifiedResources;
			d["mPwr"] = Powers;
			d["lCraft"] = LastCraft;
			d["uDate"] = UnlockDate;
			return d;
		}
	}
}
