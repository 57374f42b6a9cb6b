// Stand-in game server: a visitor place in the shop (the client's Visitor); Uid null while nobody stands there.
using System.Collections.Generic;

namespace GameServer
{
	public class Visitor
	{
		public long Index;
		public bool Locked;
		public string Uid, Type;          // Type "buyer" or "seller"
		public bool Complimented, Discounted, Surcharged;
		public long Level, Bargain, Surcharge, Discount, CountChange, Seed, RequestedQuality;
		public string RequestedUid, Racks;
		public long EnterAt;              // ms: when the next customer takes this empty place (0: not scheduled; Handlers/Customers.cs)

		public Dictionary<string, object> ToClient()
		{
			return new Dictionary<string, object>
			{
				{ "index", Index }, { "locked", Locked }, { "uid", Uid }, { "type", Type },
				{ "isCom", Complimented }, { "isDis", Discounted }, { "isSur", Surcharged },
				{ "level", Level }, { "bargain", Bargain }, { "surcharge", Surcharge }, { "discount", Discount },
				{ "reqUid", RequestedUid }, { "cCh", CountChange }, { "seed", Seed }, { "reqQual", RequestedQuality }, { "racks", Racks },
			};
		}
	}
}
