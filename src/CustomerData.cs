/*
 * Holds one customer record read from a binary stream, plus a display name fetched from the game's
 * text service on each access. DeSerialize reads the fields in one fixed order with mixed widths.
 * These are 16-bit and 32-bit integers, one float, single bytes for the three stats and the level
 * values, and length-prefixed strings for the rest. Nothing marks field boundaries, so the stream
 * layout must match this order exactly.
 */
using System.IO;

namespace Bellanor
{
	public class CustomerData
	{
		public string uid;
		public int level;
		public int flag;
		public int recruit;
		public string gender;
		public string classtype;
		public float multiplier;
		public int power;
		public int intelligence;
		public int sociability;
		public int patience;
		public string ws;
		public string wa;
		public string wd;
		public string wp;
		public string wm;
		public string wt;
		public string wb;
		public string wg;
		public string ah;
		public string am;
		public string al;
		public string hh;
		public string hl;
		public string gh;
		public string gl;
		public string bh;
		public string bl;
		public string s;
		public string uh;
		public string up;
		public string us;
		public string uw;
		public string xl;
		public string xp;
		public string xr;
		public string weapon;
		public string armor;
		public string body;
		public string usable;
		public string jewel;
		public int passByLvl;
		public int l1;
		public string l1P;
		public int l2;
		public string l2P;
		public int l3;
		public string l3P;
		public string miniAsset;
		public string hdAsset;
		public string hash;

		public string name { get { return Game.instance.text.GetCustomersText(this); } }

		public void DeSerialize(BinaryReader reader)
		{
			uid = reader.ReadString();
			// level and recruit are signed 16-bit values widened to int, and flag and power are
			// full 32-bit values.
			level = reader.ReadInt16();
			flag = reader.ReadInt32();
			recruit = reader.ReadInt16();
			gender = reader.ReadString();
			classtype = reader.ReadString();
			multiplier = reader.ReadSingle();
			power = reader.ReadInt32();
			// These three stats are single unsigned bytes, so each holds 0 to 255.
			intelligence = reader.ReadByte();
			sociability = reader.ReadByte();
			patience = reader.ReadByte();
			ws = reader.ReadString();
			wa = reader.ReadString();
			wd = reader.ReadString();
			wp = reader.ReadString();
			wm = reader.ReadString();
			wt = reader.ReadString();
			wb = reader.ReadString();
			wg = reader.ReadString();
			ah = reader.ReadString();
			am = reader.ReadString();
			al = reader.ReadString();
			hh = reader.ReadString();
			hl = reader.ReadString();
			gh = reader.ReadString();
			gl = reader.ReadString();
			bh = reader.ReadString();
			bl = reader.ReadString();
			s = reader.ReadString();
			uh = reader.ReadString();
			up = reader.ReadString();
			us = reader.ReadString();
			uw = reader.ReadString();
			xl = reader.ReadString();
			xp = reader.ReadString();
			xr = reader.ReadString();
			weapon = reader.ReadString();
			armor = reader.ReadString();
			body = reader.ReadString();
			usable = reader.ReadString();
			jewel = reader.ReadString();
			// passByLvl and l1, l2 and l3 are each one unsigned byte (0 to 255). The l values are
			// read interleaved with their paired strings as l1, l1P, l2, l2P, l3, l3P.
			passByLvl = reader.ReadByte();
			l1 = reader.ReadByte();
			l1P = reader.ReadString();
			l2 = reader.ReadByte();
			l2P = reader.ReadString();
			l3 = reader.ReadByte();
			l3P = reader.ReadString();
			miniAsset = reader.ReadString();
			hdAsset = reader.ReadString();
			hash = reader.ReadString();
		}
	}
}
