/*
 * Holds the bundle catalog read from and written to JSON: each bundle's version, crc, location and
 * dynamic flags, load level, compression flag and asset list, plus lookup by name.
 */
using System.Collections.Generic;

namespace Bellanor
{
	public class LoadingFat
	{
		public class AssetEntry
		{
			public string name;
			public string type;
		}

		public class BundleEntry
		{
			public string name;
			public long version;
			public long crc;
			public bool embedded;
			public bool dynamic;
			public long level;
			public bool compressed;
			public List<AssetEntry> assets = new List<AssetEntry>();
		}

		public List<BundleEntry> bundles = new List<BundleEntry>();

		public static LoadingFat Load(string json)
		{
			return JsonSerializer.Deserialize<LoadingFat>(json);
		}

		public static string Save(LoadingFat fat)
		{
			return JsonSerializer.Serialize(fat);
		}

		public BundleEntry GetBundleEntry(string name)
		{
			foreach (BundleEntry be in bundles)
			{
				// A linear scan with ordinal string comparison returns the first match if names
				// repeat, or null when none match.
				if (be.name == name)
					return be;
			}

			return null;
		}
	}
}
