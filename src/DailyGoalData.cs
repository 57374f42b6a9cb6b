/*
 * Fills a DailyGoalData record from a BinaryReader with three length-prefixed strings, read in the
 * order uid, type, description.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class DailyGoalData
    {
        public string uid;
		public string type;
		public string description;

        public DailyGoalData()
        {
        }

        public void DeSerialize(BinaryReader reader)
		{
			this.uid = reader.ReadString();
			this.type = reader.ReadString();
			this.description = reader.ReadString();
		}
    }
}
