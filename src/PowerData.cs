/*
 * Holds one power record read by DeSerialize. ParseModifies then splits the modifies string into a
 * field name and a numeric value.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Bellanor;
using UnityEngine;

namespace Bellanor
{
	public class PowerData 
	{
		public string uid;
		public string target;
		public string condition;
		public string modifies;
		public string hash;
		public double modifierValue;
		public string modifierField;

		/// <summary>
		/// Group 1 takes the leading letters and underscores, and group 2 takes the following
		/// signs, digits and dots. For example, "speed+0.5" gives field "speed" and value 0.5.
		/// </summary>
		private readonly Regex _regex = Utils.CreateRegex("([_a-zA-Z]+)([\\+\\-0-9\\.]+)");

		/// <summary>
		/// Must run after DeSerialize, because it reads modifies. The invariant culture makes '.'
		/// the decimal separator.
		/// </summary>
		public void ParseModifies()
		{
			Match match = _regex.Match(modifies);
			modifierField = match.Groups[1].Value;
			modifierValue = Convert.ToDouble(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
		}


		public void DeSerialize(BinaryReader reader)
		{
			uid = reader.ReadString();
			target = reader.ReadString();
			condition = reader.ReadString();
			modifies = reader.ReadString();
			hash = reader.ReadString();
		}
	}
}
