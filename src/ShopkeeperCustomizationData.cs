/*
 * Fills a ShopkeeperCustomizationData record from a BinaryReader, reading strings, two Int32
 * values and a one-byte flag in a fixed order, with hash read last.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class ShopkeeperCustomizationData
    {
        public string uid;
		public string gender;
		public string family;
		public int cost;
		public int level;
		public string assetName;
		public bool fullHead;
	
		public string hash;

        public ShopkeeperCustomizationData()
        {
        }

        public void DeSerialize(BinaryReader reader)
		{
			this.uid = reader.ReadString();
			this.gender = reader.ReadString();
			this.family = reader.ReadString();
			this.cost = reader.ReadInt32();
			this.level = reader.ReadInt32();
			this.assetName = reader.ReadString();
			var byte_fullHead = reader.ReadByte();
			// Any nonzero byte gives true, so both 1 and 255 set fullHead.
			this.fullHead = byte_fullHead == 0 ? false : true;

			this.hash = reader.ReadString();
		}
    }
}
