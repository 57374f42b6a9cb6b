/*
 * Reads one HeroLevelData record as two little-endian Int32 values, xp then power, eight bytes in
 * all.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class HeroLevelData
    {
        public int xp;
		public int power;
	
        public HeroLevelData()
        {
        }

        public void DeSerialize(BinaryReader reader)
		{
			this.xp = reader.ReadInt32();
			this.power = reader.ReadInt32();
		}
    }
}
