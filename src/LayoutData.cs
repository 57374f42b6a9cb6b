/*
 * Converts raw shop layouts into 20 by 20 grids of cell codes, keyed by layout name, and records a
 * size for each layout. Every cell starts as an empty string. Workshop and store-front cells are
 * written first, then sidewalk-up, entry, sidewalk-down and exterior cells, so a later category
 * overwrites an earlier one at the same coordinate. Only workshop and store-front cells feed the
 * size.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
	public class LayoutData
	{
		public static readonly int ShopSizeInGraphicsTile = 20;
		public static readonly int SubTilesInGraphicsTiles = 3;
		public static readonly string ENTRY = "D";
		public static readonly string STORE_FRONT = "F";
		public static readonly string WORKSHOP = "B";
		public static readonly string SIDEWALKUP = "T";
		public static readonly string SIDEWALKDOWN = "S";
		public static readonly string EXTERIOR = "E";

		private Dictionary<String, String[,]> _layouts;
		private Dictionary<String, Vector2i> _layoutsSize;

		public LayoutData(Dictionary<String, LayoutRawData> layouts)
		{
			_layouts = new Dictionary<string, string[,]>();
			_layoutsSize = new Dictionary<string, Vector2i>();

			// Converting layout from JSON to format for internal implementation
			foreach (var pair in layouts)
			{
				var ld = new string[ShopSizeInGraphicsTile, ShopSizeInGraphicsTile];

				// Initializing array
				for (int r = 0; r < ShopSizeInGraphicsTile; r++)
				{
					for (int c = 0; c < ShopSizeInGraphicsTile; c++)
					{
						ld[r, c] = String.Empty;
					}
				}

				// Using extreme min and max to check minimum areas used and store it in _layoutsSize dictionary
				Int64 minI = Int64.MinValue;
				// Because Max is applied to minI and minJ and Min to maxI and maxJ, the min
				// variables end up holding the largest row and column seen and the max variables
				// the smallest. For example, workshop rows 2 and 5 give minI = 5 and maxI = 2, so
				// the stored size is 3, the span rather than the count of 4.
				Int64 maxI = Int64.MaxValue;
				Int64 minJ = Int64.MinValue;
				Int64 maxJ = Int64.MaxValue;

				LayoutRawData rawData = pair.Value;

				// Each pair is used directly as grid indices, so both values must lie in 0 to 19,
				// or the array write throws.
				foreach (List<int> i in rawData.b)
				{
					ld[i[0], i[1]] = WORKSHOP;
					minI = Math.Max(i[0], minI);
					maxI = Math.Min(i[0], maxI);
					minJ = Math.Max(i[1], minJ);
					maxJ = Math.Min(i[1], maxJ);
				}

				foreach (List<int> i in rawData.f)
				{
					ld[i[0], i[1]] = STORE_FRONT;
					minI = Math.Max(i[0], minI);
					maxI = Math.Min(i[0], maxI);
					minJ = Math.Max(i[1], minJ);
					maxJ = Math.Min(i[1], maxJ);
				}

				foreach (List<int> i in rawData.t)
				{
					ld[i[0], i[1]] = SIDEWALKUP;
				}

				foreach (List<int> i in rawData.d)
				{
					ld[i[0], i[1]] = ENTRY;
				}

				foreach (List<int> i in rawData.s)
				{
					ld[i[0], i[1]] = SIDEWALKDOWN;
				}

				foreach (List<int> i in rawData.e)
				{
					ld[i[0], i[1]] = EXTERIOR;
				}

				_layouts[pair.Key] = ld;
				_layoutsSize[pair.Key] = new Vector2i(Math.Abs(minI - maxI), Math.Abs(minJ - maxJ));
			}
		}

		public string[,] GetLayout(String layoutName)
		{
			// An unknown name reaches the dictionary indexer, which throws KeyNotFoundException.
			// GetLayoutSize below behaves the same way.
			Debug.Assert(_layouts.ContainsKey(layoutName));
			return _layouts[layoutName];
		}

		public Vector2i GetLayoutSize(String layoutName)
		{
			return _layoutsSize[layoutName];
		}

		public int GetNumLayout()
		{
			return _layouts.Count;
		}
	}
}
