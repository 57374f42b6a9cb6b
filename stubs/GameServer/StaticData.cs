// Stand-in game server: the static data, read generically from data/src/staticdata/*.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GameServer
{
	/// <summary>
	/// One JSON file per StaticData section (data/src/staticdata/&lt;section&gt;.json), kept as plain
	/// parsed values so that fields added later don't need code here. A keyed section (an object of
	/// records) gets each record's "uid" filled from its key when the record leaves it out.
	/// </summary>
	public class StaticData
	{
		// The client's own fixed lists (src/StaticData.cs: RESOURCES, DISCIPLINES).
		public static readonly string[] Resources = { "iron", "wood", "leather", "herb", "steel", "hardwood", "fabric", "oil", "mana", "gems" };
		public static readonly string[] Disciplines = { "metalworking", "woodworking", "textileworking", "alchemy", "channeling", "weaponcrafting", "armormaking", "craftsmanship", "jewelry", "enchanting", "tinkering", "mastery" };

		readonly Dictionary<string, object> _sections = new Dictionary<string, object>();

		public StaticData(string dataFolder)
		{
			string folder = Path.Combine(dataFolder, "src", "staticdata");
			if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("no static data at " + Path.GetFullPath(folder));
			foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(x => x, StringComparer.Ordinal))
			{
				object value = Json.Parse(File.ReadAllText(file));
				if (value is Dictionary<string, object> dict && dict.Count > 0 && dict.Values.All(x => x is Dictionary<string, object>))
				{
					foreach (var kv in dict)
					{
						var record = (Dictionary<string, object>)kv.Value;
						if (!record.ContainsKey("uid")) record["uid"] = kv.Key;
					}
				}
				_sections[Path.GetFileNameWithoutExtension(file)] = value;
			}
		}

		public IEnumerable<string> SectionNames { get { return _sections.Keys; } }

		/// <summary>A keyed section (modules, items, workers...), empty when absent.</summary>
		public Dictionary<string, object> Dict(string section)
		{
			return _sections.TryGetValue(section, out object v) && v is Dictionary<string, object> d ? d : new Dictionary<string, object>();
		}

		/// <summary>A list section (shopLevels, craftSlotLevels, workerLevels...), empty when absent.</summary>
		public List<object> List(string section)
		{
			return _sections.TryGetValue(section, out object v) && v is List<object> l ? l : new List<object>();
		}

		/// <summary>The records of a keyed section.</summary>
		public IEnumerable<Dictionary<string, object>> Records(string section)
		{
			return Dict(section).Values.Cast<Dictionary<string, object>>();
		}

		/// <summary>A record of a keyed section, or null.</summary>
		public Dictionary<string, object> Record(string section, string uid)
		{
			return uid != null && Dict(section).TryGetValue(uid, out object v) ? v as Dictionary<string, object> : null;
		}

		/// <summary>The record at index in a list section, or null past its end.</summary>
		public Dictionary<string, object> At(string section, long index)
		{
			var list = List(section);
			return index >= 0 && index < list.Count ? list[(int)index] as Dictionary<string, object> : null;
		}

		public object Const(string name)
		{
			return Dict("constants").TryGetValue(name, out object v) ? v : null;
		}

		public long ConstLong(string name) { return Json.Long(Const(name)); }
		public double ConstDouble(string name) { return Json.Double(Const(name)); }
		public string ConstString(string name) { return Json.Str(Const(name)) ?? ""; }

		/// <summary>The module data of a family at a level (levels count from 1), or null.</summary>
		public Dictionary<string, object> Module(string family, long level)
		{
			return Records("modules").FirstOrDefault(m => Json.Str(m.GetValueOrDefault("family")) == family && Json.Long(m.GetValueOrDefault("level")) == level);
		}

		/// <summary>Splits "a:1;b:2" (the format of startingInventory, startingModules...) into (key, value) pairs.</summary>
		public static List<KeyValuePair<string, string>> SplitPairs(string text)
		{
			var result = new List<KeyValuePair<string, string>>();
			foreach (string part in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				int colon = part.IndexOf(':');
				result.Add(colon < 0 ? new KeyValuePair<string, string>(part, "") : new KeyValuePair<string, string>(part.Substring(0, colon).Trim(), part.Substring(colon + 1).Trim()));
			}
			return result;
		}

		/// <summary>Splits "a,b" into its non-empty items.</summary>
		public static string[] SplitList(string text)
		{
			return (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		}
	}

	/// <summary>Reading fields of a parsed record.</summary>
	public static class RecordExtensions
	{
		public static long L(this Dictionary<string, object> r, string key) { return r != null && r.TryGetValue(key, out object v) ? Json.Long(v) : 0; }
		public static double D(this Dictionary<string, object> r, string key) { return r != null && r.TryGetValue(key, out object v) ? Json.Double(v) : 0; }
		public static string S(this Dictionary<string, object> r, string key) { return r != null && r.TryGetValue(key, out object v) ? Json.Str(v) : null; }
		public static bool B(this Dictionary<string, object> r, string key) { return r != null && r.TryGetValue(key, out object v) && Json.Bool(v); }
	}
}
