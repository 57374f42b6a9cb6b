/*
 * Fills a TemporaryPowerData record from a BinaryReader: three strings interleaved with an 8-byte
 * duration and a 4-byte cost, then hash as the final read.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class TemporaryPowerData
    {
        public string uid;
		public string key;
		public long duration;
		public string power;
		public int cost;
	
		public string hash;

        public TemporaryPowerData()
        {
        }

        public void DeSerialize(BinaryReader reader)
		{
			this.uid = reader.ReadString();
			this.key = reader.ReadString();
			this.duration = reader.ReadInt64();
			this.power = reader.ReadString();
			this.cost = reader.ReadInt32();

			this.hash = reader.ReadString();
		}
    }
}
