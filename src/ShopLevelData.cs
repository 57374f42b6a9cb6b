/*
 * Reads one ShopLevelData record as an 8-byte cost, a 4-byte gems value and two single bytes (0 to
 * 255), 14 bytes in all.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class ShopLevelData
    {
        public long cost;
		public int gems;
		public int maximumVisitors;
		public int maximumFurniture;
	
        public ShopLevelData()
        {
        }

        public void DeSerialize(BinaryReader reader)
		{
			this.cost = reader.ReadInt64();
			this.gems = reader.ReadInt32();
			this.maximumVisitors = reader.ReadByte();
			this.maximumFurniture = reader.ReadByte();
		}
    }
}
