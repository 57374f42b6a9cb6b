// Stand-in game server: the furniture placed in the shop (the client's Module) and the resource stocks (Resource, Bin).
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
	/// <summary>A piece of furniture: its data is the static module of Family at Level; O is 0 or 1 (flipped).</summary>
	public class Module
	{
		public string Id;
		public string Family;
		public long Level;
		public bool InLimbo;
		public long X, Y, O;

		public Dictionary<string, object> Data { get { return Server.Data.Module(Family, Level); } }

		public Dictionary<string, object> ToClient()
		{
			return new Dictionary<string, object>
			{
				{ "id", Id }, { "family", Family }, { "level", Level }, { "inLimbo", InLimbo }, { "x", X }, { "y", Y }, { "o", O },
			};
		}
	}

	/// <summary>The resource held in one module's bin; the current fill period runs from Begin to End (ms), the next unit at NextAt.</summary>
	public class Bin
	{
		public string ModuleId;
		public long Quantity;
		public long Begin, End, NextAt;

		public Dictionary<string, object> ToClient(long now)
		{
			return new Dictionary<string, object>
			{
				{ "id", ModuleId }, { "quantity", Quantity }, { "begin", Begin }, { "end", End }, { "secondsNextIn", Clock.SecondsIn(NextAt, now) },
			};
		}
	}

	/// <summary>A resource: what is stored (up to the modifier's &lt;uid&gt;_storage) and one bin per module producing it.</summary>
	public class Resource
	{
		public string Uid;
		public long Stored;
		public List<Bin> Bins = new List<Bin>();

		public Dictionary<string, object> ToClient(long now)
		{
			return new Dictionary<string, object>
			{
				{ "uid", Uid }, { "stored", Stored }, { "bins", Bins.Select(b => (object)b.ToClient(now)).ToList() },
			};
		}
	}
}
