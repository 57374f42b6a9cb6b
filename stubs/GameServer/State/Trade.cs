// Stand-in game server: a trade slot of the market (the client's Trade and TradeData).
using System.Collections.Generic;

namespace GameServer
{
	public class TradeData
	{
		public string Type;       // "offer" or "request"
		public string UserName, UserId, Uid;
		public long Gold, OGold, Gems, OGems, Quality, Quantity;

		public Dictionary<string, object> ToClient()
		{
			return new Dictionary<string, object>
			{
				{ "type", Type }, { "userName", UserName }, { "userId", UserId }, { "uid", Uid },
				{ "gold", Gold }, { "oGold", OGold }, { "gems", Gems }, { "oGems", OGems }, { "quality", Quality }, { "quantity", Quantity },
			};
		}
	}

	/// <summary>Creation is a time in ms (0 when the slot holds no trade); CooldownAt (ms) ends the slot's cooldown.</summary>
	public class Trade
	{
		public long Index;
		public bool Locked;
		public long Creation, Incoming, Cooldown;
		public bool HasSold;
		public TradeData Data = new TradeData();
		public long CooldownAt;
		public List<long> Received = new List<long>();   // a request's items given so far, by quality, until collected

		/// <summary>Empties the slot (no trade, nothing incoming); its cooldown stays.</summary>
		public void Clear()
		{
			Creation = Incoming = 0;
			HasSold = false;
			Data = new TradeData();
			Received.Clear();
		}

		public Dictionary<string, object> ToClient(long now)
		{
			return new Dictionary<string, object>
			{
				{ "index", Index }, { "locked", Locked }, { "creation", Creation }, { "incoming", Incoming }, { "cooldown", Cooldown },
				{ "hasSold", HasSold }, { "data", Data.ToClient() }, { "cooldownCompletedIn", Clock.SecondsIn(CooldownAt, now) },
			};
		}
	}
}
