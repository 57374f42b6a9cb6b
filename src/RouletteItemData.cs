/*
 * Plain holder for one roulette result, typed by the RouletteLevelData.Item.Type enum.
 */
using Bellanor;

namespace Bellanor
{
	public class RouletteItemData
	{
		public string uid;
		public RouletteLevelData.Item.Type type;
		public long quantity;
		public long quality;
	}
}
