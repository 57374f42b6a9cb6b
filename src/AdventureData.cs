/*
 * Holds one adventure record read from a binary stream, and a small value type that describes a
 * reward range. DeSerialize fills the fields in a fixed order. The stream must list them in
 * exactly that sequence. The display name is not stored: each access looks it up from the game's
 * text service.
 */
using System.IO;

namespace Bellanor
{
	public class AdventureData
	{
		public string uid;
		public string parent;
		public int difficulty;
		public int duration;
		public int lootGems;
		public string reward;
		public string q0;
		public string q1;
		public string q2;
		public string q3;
		public string q4;
		public string q5;
		public int ex1;
		public int ex2;
		public int ex3;
		public int ex4;
		public int ex5;
		public string chest;
		public string hash;

		public string name { get { return Game.instance.text.GetAdventuresText(this); } }

		/// <summary>
		/// Reads length-prefixed strings and 32-bit integers in declaration order. Moving any read
		/// shifts every value read after it.
		/// </summary>
		public void DeSerialize(BinaryReader reader)
		{
			uid = reader.ReadString();
			parent = reader.ReadString();
			difficulty = reader.ReadInt32();
			duration = reader.ReadInt32();
			lootGems = reader.ReadInt32();
			reward = reader.ReadString();
			q0 = reader.ReadString();
			q1 = reader.ReadString();
			q2 = reader.ReadString();
			q3 = reader.ReadString();
			q4 = reader.ReadString();
			q5 = reader.ReadString();
			ex1 = reader.ReadInt32();
			ex2 = reader.ReadInt32();
			ex3 = reader.ReadInt32();
			ex4 = reader.ReadInt32();
			ex5 = reader.ReadInt32();
			chest = reader.ReadString();
			hash = reader.ReadString();
		}
	}

	public class AdventureRewardData
	{
		public enum Type { None, Gold, Gems, Item, Recipe }

		/// <summary>
		/// Stores the reward kind, an identifier and an inclusive-looking quantity range given as
		/// two longs.
		/// </summary>
		public AdventureRewardData(Type type, string uid, long minQty, long maxQty)
		{
			this.type = type;
			this.uid = uid;
			this.minQty = minQty;
			this.maxQty = maxQty;
		}

		public Type type;
		public string uid;
		public long minQty;
		public long maxQty;
	}
}
