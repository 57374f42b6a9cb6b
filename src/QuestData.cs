/*
 * Fills a QuestData record from a BinaryReader in a fixed order: identifying numbers and a
 * duration, then six slots of names and byte values, then a reward string.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class QuestData
    {
        public string uid;
		public int index;
		public int difficulty;
		public int level;
		public long duration;
		public string hero;
		public string equipment0;
		public int q0;
		public string companion1;
		public string equipment1;
		public int q1;
		public string companion2;
		public string equipment2;
		public int q2;
		public string companion3;
		public string equipment3;
		public int q3;
		public string companion4;
		public string equipment4;
		public int q4;
		public string companion5;
		public string equipment5;
		public int q5;
		public string reward;
	
        public QuestData()
        {
        }

        public void DeSerialize(BinaryReader reader)
		{
			this.uid = reader.ReadString();
			// index is one byte (0 to 255), while difficulty and level are UInt16 (0 to 65535);
			// all are widened to int.
			this.index = reader.ReadByte();
			this.difficulty = reader.ReadUInt16();
			this.level = reader.ReadUInt16();
			this.duration = reader.ReadInt64();
			this.hero = reader.ReadString();
			// Slot 0 has hero where later slots have a companion, and slots 1 to 5 follow as
			// companion, equipment, byte triples, so the reads run hero, equipment0, q0,
			// companion1, equipment1, q1 and so on.
			this.equipment0 = reader.ReadString();
			this.q0 = reader.ReadByte();
			this.companion1 = reader.ReadString();
			this.equipment1 = reader.ReadString();
			this.q1 = reader.ReadByte();
			this.companion2 = reader.ReadString();
			this.equipment2 = reader.ReadString();
			this.q2 = reader.ReadByte();
			this.companion3 = reader.ReadString();
			this.equipment3 = reader.ReadString();
			this.q3 = reader.ReadByte();
			this.companion4 = reader.ReadString();
			this.equipment4 = reader.ReadString();
			this.q4 = reader.ReadByte();
			this.companion5 = reader.ReadString();
			this.equipment5 = reader.ReadString();
			this.q5 = reader.ReadByte();
			this.reward = reader.ReadString();
		}
    }
}
