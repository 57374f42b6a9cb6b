// Stand-in game server: the user's flag words (flags, tutorials), as the client's Flags class reads them.
using System.Collections.Generic;

namespace GameServer
{
	/// <summary>
	/// Eight words flag1..flag8 of 32 bits each; bit index i lives in word i / 32 at bit i % 32,
	/// set with the same mask the client uses (Flags.SetFlag).
	/// </summary>
	public class FlagWords
	{
		public long[] Words = new long[8];

		public bool Has(long index)
		{
			if (index < 0 || index >= 8 * 32) return false;
			long mask = 1L << (int)(index % 32);
			return (Words[index / 32] & mask) == mask;
		}

		public void Set(long index, bool value)
		{
			if (index < 0 || index >= 8 * 32) return;
			long mask = 1L << (int)(index % 32);
			if (value) Words[index / 32] |= mask;
			else Words[index / 32] &= ~mask;
		}

		public Dictionary<string, object> ToClient()
		{
			var d = new Dictionary<string, object>();
			for (int i = 0; i < 8; i++) d["flag" + (i + 1)] = Words[i];
			return d;
		}
	}
}
