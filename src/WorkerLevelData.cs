/*
 * Reads one WorkerLevelData record, a single little-endian Int32 xp value of four bytes.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class WorkerLevelData
    {
        public int xp;
	
        public WorkerLevelData()
        {
        }

        public void DeSerialize(BinaryReader reader)
		{
			this.xp = reader.ReadInt32();
		}
    }
}
