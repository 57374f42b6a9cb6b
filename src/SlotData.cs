/*
 * Reads one SlotData record as Int32 gold, a one-byte level (0 to 255) and Int32 gems, nine bytes
 * in all.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class SlotData
    {
        public int gold;
		public int level;
		public int gems;
	
        public SlotData()
        {
        }

        public void DeSerialize(BinaryReader reader)
		{
			this.gold = reader.ReadInt32();
			this.level = reader.ReadByte();
			this.gems = reader.ReadInt32();
		}
    }
}
