/*
 * Fills a GemPackageData record from a BinaryReader: a uid string, five Int32 values, and then two
 * more strings, the last of which is hash.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class GemPackageData
    {
        public string uid;
		public int priority;
		public int info;
		public int gems;
		public int kreds;
		public int days;
		public string usd;
	
		public string hash;

        public GemPackageData()
        {
        }

        public void DeSerialize(BinaryReader reader)
		{
			this.uid = reader.ReadString();
			this.priority = reader.ReadInt32();
			this.info = reader.ReadInt32();
			this.gems = reader.ReadInt32();
			this.kreds = reader.ReadInt32();
			this.days = reader.ReadInt32();
			// usd is kept as a string; no numeric parsing happens here.
			this.usd = reader.ReadString();

			this.hash = reader.ReadString();
		}
    }
}
