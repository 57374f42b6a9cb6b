/*
 * Holds a free gem package's kind and the minimum and maximum number of gems it grants.
 */
namespace Bellanor
{
	public class FreePackageData
	{
		public enum Type { Tapjoy }

		public FreePackageData(Type type, int minGems, int maxGems)
		{
			this.type = type;
			this.minGems = minGems;
			this.maxGems = maxGems;
		}

		public Type type;
		public int minGems;
		public int maxGems;
	}

}
