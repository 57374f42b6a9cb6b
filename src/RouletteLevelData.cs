/*
 * Holds one roulette level read by DeSerialize: the spin price, rewards, and twelve slot
 * descriptors, each a string paired with a weight. BuildItems turns the twelve strings into the
 * Items list in slot order, parsing an optional modifier from each string. It must run after
 * DeSerialize, since it reads the roulette fields. Each call replaces any earlier list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Bellanor;
using Bellanor.Net;
using Bellanor.Shared;
using UnityEngine;

namespace Bellanor
{
	public class RouletteLevelData 
	{
		public long level;
		public long priceSpin;
		public long gold;
		public long gems;
		public string key;
		public long item;
		
		public string roulette1;
		public long w1;
	
		public string roulette2;
		public long w2;

		public string roulette3;
		public long w3;

		public string roulette4;
		public long w4;

		public string roulette5;
		public long w5;

		public string roulette6;
		public long w6;

		public string roulette7;
		public long w7;

		public string roulette8;
		public long w8;

		public string roulette9;
		public long w9;

		public string roulette10;
		public long w10;

		public string roulette11;
		public long w11;

		public string roulette12;
		public long w12;

		/// <summary>
		/// One parsed slot: a reward kind plus modifiers. add defaults to 0 and mult to 1 when the
		/// descriptor has no modifier.
		/// </summary>
		public class Item
		{
			public Type type;
			public long add;
			public float mult = 1f;

			public enum Type
			{
				Item,
				Si,
				Key,
				Gold,
				Gems,
				Spin
			}
		}

		public List<Item> Items { get; set; }

		public void BuildItems()
		{
			Items = new List<Item>();

			BuildItem(roulette1);
			BuildItem(roulette2);
			BuildItem(roulette3);
			BuildItem(roulette4);
			BuildItem(roulette5);
			BuildItem(roulette6);
			BuildItem(roulette7);
			BuildItem(roulette8);
			BuildItem(roulette9);
			BuildItem(roulette10);
			BuildItem(roulette11);
			BuildItem(roulette12);
		}

		/// <summary>
		/// A descriptor is a key, optionally followed by one modifier. "gold*1.5" gives mult 1.5,
		/// "gold-2" gives add -2, and "gold+3" gives add 3. The checks run in that order, so '*'
		/// takes precedence. A '+' at position 0 is not treated as a modifier, unlike '-'.
		/// </summary>
		private void BuildItem(string str)
		{
			Item rouletteItem = new Item();

			string key = str;
			if (str.IndexOf('*') >= 0)
			{
				var parts = str.Split('*');
				key = parts[0];
				// Convert uses the invariant culture, so a decimal mult always uses '.' as the
				// decimal separator.
				rouletteItem.mult = Convert.ToSingle(parts[1], CultureInfo.InvariantCulture);
			}
			else if (str.IndexOf('-') >= 0)
			{
				var parts = str.Split('-');
				key = parts[0];
				// Split drops the minus sign, so it is restored here by negating the parsed
				// number.
				rouletteItem.add = -Convert.ToInt64(parts[1]);
			}
			else if (str.IndexOf('+') > 0)
			{
				var parts = str.Split('+');
				key = parts[0];
				rouletteItem.add = Convert.ToInt64(parts[1]);
			}

			// A key matching no case leaves type at its default, Item.
			switch (key)
			{
				case "item": rouletteItem.type = RouletteLevelData.Item.Type.Item; break;
				case "key": rouletteItem.type = RouletteLevelData.Item.Type.Key; break;
				case "si": rouletteItem.type = RouletteLevelData.Item.Type.Si; break;
				case "gold": rouletteItem.type = RouletteLevelData.Item.Type.Gold; break;
				case "gems": rouletteItem.type = RouletteLevelData.Item.Type.Gems; break;
				case "spin": rouletteItem.type = RouletteLevelData.Item.Type.Spin; break;

			}
			// Each call adds exactly one entry, so Items always has twelve entries, and index 0
			// corresponds to roulette1.
			Items.Add(rouletteItem);
		}

		/// <summary>
		/// Field order and widths must match the writer. Each slot string is followed by its 64-bit
		/// weight.
		/// </summary>
		public void DeSerialize(BinaryReader reader)
		{
			level = reader.ReadInt64();
			priceSpin = reader.ReadInt64();
			gold = reader.ReadInt64();
			gems = reader.ReadInt64();
			key = reader.ReadString();
			item = reader.ReadInt64();
			roulette1 = reader.ReadString();
			w1 = reader.ReadInt64();
			roulette2 = reader.ReadString();
			w2 = reader.ReadInt64();
			roulette3 = reader.ReadString();
			w3 = reader.ReadInt64();
			roulette4 = reader.ReadString();
			w4 = reader.ReadInt64();
			roulette5 = reader.ReadString();
			w5 = reader.ReadInt64();
			roulette6 = reader.ReadString();
			w6 = reader.ReadInt64();
			roulette7 = reader.ReadString();
			w7 = reader.ReadInt64();
			roulette8 = reader.ReadString();
			w8 = reader.ReadInt64();
			roulette9 = reader.ReadString();
			w9 = reader.ReadInt64();
			roulette10 = reader.ReadString();
			w10 = reader.ReadInt64();
			roulette11 = reader.ReadString();
			w11 = reader.ReadInt64();
			roulette12 = reader.ReadString();
			w12 = reader.ReadInt64();
		}

	}
}
