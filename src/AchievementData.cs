/*
 * Fills an AchievementData record from a BinaryReader, reading each field in a fixed order that
 * the stream must match exactly, with hash read last.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class AchievementData
    {
        public string uid;
		public string parent;
		public string family;
		public int level;
		public bool hidden;
		public string unlock;
		public int threshold;
		public string reward;
	
		public string hash;

        public AchievementData()
        {
        }

        public void DeSerialize(BinaryReader reader)
		{
			this.uid = reader.ReadString();
			this.parent = reader.ReadString();
			this.family = reader.ReadString();
			// Level is stored as one unsigned byte, so it only ranges from 0 to 255.
			this.level = reader.ReadByte();
			var byte_hidden = reader.ReadByte();
			// Any nonzero byte counts as true, so a stored 2 also gives true.
			this.hidden = byte_hidden == 0 ? false : true;
			this.unlock = reader.ReadString();
			this.threshold = reader.ReadInt32();
			this.reward = reader.ReadString();

			this.hash = reader.ReadString();
		}
    }
}
