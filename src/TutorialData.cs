/*
 * Holds one tutorial step read by DeSerialize. hideObjectivesPanel is true only when
 * ignoreObjective is exactly "x".
 */
using System.IO;
using Bellanor;
using UnityEngine;

namespace Bellanor
{
	public class TutorialData
	{
		public bool hideObjectivesPanel { get { return ignoreObjective == "x"; } }

		public string uid;
		public long level;
		public string location;
		public int index;
		public int order;
		public string ignoreObjective;
		public string hash;

		public void DeSerialize(BinaryReader reader)
		{
			uid = reader.ReadString();
			level = reader.ReadInt64();
			location = reader.ReadString();
			// index and order are stored as single bytes, so each ranges from 0 to 255.
			index = reader.ReadByte();
			order = reader.ReadByte();
			ignoreObjective = reader.ReadString();
			hash = reader.ReadString();
		}
	}
}
