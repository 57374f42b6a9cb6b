/*
 * Reads one CurveData record as two Int64 values and then a double, each eight bytes, so every
 * record takes 24 bytes.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class CurveData
    {
        public long value;
		public long target;
		public double unit;
	
        public CurveData()
        {
        }

        public void DeSerialize(BinaryReader reader)
		{
			this.value = reader.ReadInt64();
			this.target = reader.ReadInt64();
			this.unit = reader.ReadDouble();
		}
    }
}
