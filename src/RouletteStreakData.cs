/*
 * Holds one roulette streak rule, read by DeSerialize as a type string and an effect string.
 * BuildStreak then parses the effect into streakType and the min, max, add or mult fields,
 * depending on the type. RouletteStreaks.AddStreak reads these parsed fields, so BuildStreak must
 * run before a rule is added.
 */
using System;
using System.IO;
using Bellanor;
using Bellanor.Net;
using Bellanor.Shared;
using UnityEngine;

namespace Bellanor
{
	public class RouletteStreakData 
	{
		public long streak;
		public string type;
		public string effect;

		public StreakType streakType; 
		public long min ;
		public long max ;
		public long add;
		public float mult;

		public enum StreakType
		{
			SpinQuantity,
			GoldMultiplier,
			ItemQuantity,
			ItemQuality,
			SiQuantity,
			GemsAdd,
			KeyQuantity
		}


		/// <summary>
		/// Range types accept either "min-max" or a single number: "2-5" gives min 2 and max 5,
		/// while "3" gives both 3. The split is done for every type, but only range types use
		/// parts. An unknown type leaves all parsed fields at their defaults, so streakType stays
		/// SpinQuantity.
		/// </summary>
		public void BuildStreak()
		{
			string[] parts = effect.Split('-');
			switch (type)
			{
				case "spin_quantity": 
					streakType = RouletteStreakData.StreakType.SpinQuantity;
					// Single-number types convert the whole effect string, so any '-' in it makes
					// Convert throw.
					max = Convert.ToInt64(effect);
					break;
				case "gold_mult": 
					streakType = RouletteStreakData.StreakType.GoldMultiplier;
					// The invariant culture makes '.' the decimal separator for the multiplier.
					mult = Convert.ToSingle(effect, System.Globalization.CultureInfo.InvariantCulture);
					break;
				case "item_quantity": 
					streakType = RouletteStreakData.StreakType.ItemQuantity;
					min = Convert.ToInt64(parts[0]);
					max = parts.Length > 1 ? Convert.ToInt64(parts[1]) : min;
					break;
				case "item_quality": 
					streakType = RouletteStreakData.StreakType.ItemQuality;
					min = Convert.ToInt64(parts[0]);
					max = parts.Length > 1 ? Convert.ToInt64(parts[1]) : min;
					break;
				case "si_quantity": 
					streakType = RouletteStreakData.StreakType.SiQuantity;
					min = Convert.ToInt64(parts[0]);
					max = parts.Length > 1 ? Convert.ToInt64(parts[1]) : min;
					break;
				case "gems_add": 
					streakType = RouletteStreakData.StreakType.GemsAdd;
					add = Convert.ToInt64(effect);
					break;
				case "key_quantity": 
					streakType = RouletteStreakData.StreakType.KeyQuantity;
					max = Convert.ToInt64(effect);
					break;

			}
		}





		public void DeSerialize(BinaryReader reader)
		{
			streak = reader.ReadInt64();
			type = reader.ReadString();
			effect = reader.ReadString();

		}
	}
}
