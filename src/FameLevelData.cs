/*
 * Reads one FameLevelData record as three little-endian Int32 values, xp, investment and gems,
 * twelve bytes in total.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class FameLevelData
    {
        public int xp;
		public int investment;
		public int gems;
	
        public FameLevelData()
        {
        }

        public void DeSerialize(BinaryReader reader)
		{
			this.xp = reader.ReadInt32();
			this.investment = reader.ReadInt32();
			this.gems = reader.ReadInt32();
		}
    }
}
