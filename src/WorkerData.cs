/*
 * Holds one worker record read from a binary stream: per-discipline values, starting recipes, and
 * pay and experience scaling. name and nicename are fetched from the game's text service on each
 * read rather than stored.
 */
using System.IO;
using Bellanor;
using UnityEngine;

namespace Bellanor
{
	public class WorkerData
	{
		public string uid;
		public int flag;
		public int metalworking;
		public int woodworking;
		public int textileworking;
		public int alchemy;
		public int channeling;
		public int weaponcrafting;
		public int armormaking;
		public int craftsmanship;
		public int jewelry;
		public int enchanting;
		public int tinkering;
		public int mastery;
		public string startingRecipes;
		public float xpScale;
		public int payBase;
		public float payScale;
		public int pointsPerLevel;
		public string hash;

		public string name { get { return Game.instance.text.GetWorkerText(this); } }

		/// <summary>
		/// The text key is the uid with "_nicename" appended, so uid "smith" looks up
		/// "smith_nicename".
		/// </summary>
		public string nicename { get { return Game.instance.text.GetText(uid + "_nicename", true); } }

		/// <summary>
		/// Field order and widths must match the writer. The discipline values and pointsPerLevel
		/// are unsigned 16-bit (0 to 65535), and xpScale and payScale are 32-bit floats.
		/// </summary>
		public void DeSerialize(BinaryReader reader)
		{
			uid = reader.ReadString();
			flag = reader.ReadInt32();
			metalworking = reader.ReadUInt16();
			woodworking = reader.ReadUInt16();
			textileworking = reader.ReadUInt16();
			alchemy = reader.ReadUInt16();
			channeling = reader.ReadUInt16();
			weaponcrafting = reader.ReadUInt16();
			armormaking = reader.ReadUInt16();
			craftsmanship = reader.ReadUInt16();
			jewelry = reader.ReadUInt16();
			enchanting = reader.ReadUInt16();
			tinkering = reader.ReadUInt16();
			mastery = reader.ReadUInt16();
			startingRecipes = reader.ReadString();
			xpScale = reader.ReadSingle();
			payBase = reader.ReadInt32();
			payScale = reader.ReadSingle();
			pointsPerLevel = reader.ReadUInt16();

			hash = reader.ReadString();
		}
	}
}
