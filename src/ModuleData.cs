/*
 * Holds one module record read from a binary stream by DeSerialize, and derives two values from it
 * lazily: a primary discipline and a resource index. The three discipline properties share cached
 * state. The first read of any of them runs UpdateDiscipline, which scans the per-discipline
 * quantities in index order and keeps the first nonzero one. resourceIndex caches the position of
 * resource in StaticData.RESOURCES. Cached values are not recomputed when fields change later, so
 * DeSerialize must run before any of these properties is read.
 */
using System.IO;
using Bellanor;
using Bellanor.Shared;
using UnityEngine;

namespace Bellanor
{
	public class ModuleData
	{
		public string uid;
		public string family;
		public string type;
		public int level;
		public int levelRequirement;
		public int cost;
		public int costGold;
		public int time;
		public string anchor;
		public int width;
		public int height;
		public int maximum;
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
		public int appealScore;
		public int capacity;
		public int resStorage;
		public int energyCapacity;
		public int energyBonus;
		public int storage;
		public string energyItemtype;
		public string resource;
		public int fusionMax;
		public string hash;

		/// <summary>
		/// The name is looked up from the game's text service on every read, not stored.
		/// </summary>
		public string name { get { return Game.instance.text.GetModuleText(this); } }

		/// <summary>
		/// A null _disciplineUid means not yet computed. After UpdateDiscipline it holds either a
		/// discipline uid or string.Empty, so the scan runs at most once.
		/// </summary>
		private string _disciplineUid;
		private int _disciplineQuantity;
		private StaticData.DISCIPLINES_INDEX _disciplineIndex;

		public string DisciplineUid
		{
			get
			{
				if (_disciplineUid == null)
				{
					UpdateDiscipline();
				}
				return _disciplineUid;
			}
		}

		public int DisciplineQuantity
		{
			get
			{
				if (_disciplineUid == null)
				{
					UpdateDiscipline();
				}
				return _disciplineQuantity;
			}
		}

		public StaticData.DISCIPLINES_INDEX disciplineIndex
		{
			get
			{
				if (_disciplineUid == null)
				{
					UpdateDiscipline();
				}
				return _disciplineIndex;
			}
		}

		/// <summary>
		/// -1 marks a lookup that has not been done yet. IndexOf also returns -1 when resource is
		/// not in the list, so in that case the lookup repeats on every read.
		/// </summary>
		private int _resourceIndex = -1;

		public int resourceIndex
		{
			get
			{
				if (_resourceIndex == -1)
					_resourceIndex = StaticData.RESOURCES.IndexOf(resource);
				return _resourceIndex;
			}
		}

		/// <summary>
		/// Maps a discipline index to the matching quantity field. MASTERY always yields 0, so it
		/// can never be chosen as a module's discipline. An index outside the listed cases hits the
		/// assert and yields 0.
		/// </summary>
		private int GetDisciplinesQuantityFromIndex(int dicsiplineIndex)
		{
			switch ((StaticData.DISCIPLINES_INDEX)dicsiplineIndex)
			{

				case StaticData.DISCIPLINES_INDEX.METALWORKING: return metalworking;
				case StaticData.DISCIPLINES_INDEX.WOODWORKING: return woodworking;
				case StaticData.DISCIPLINES_INDEX.TEXTILEWORKING: return textileworking;
				case StaticData.DISCIPLINES_INDEX.ALCHEMY: return alchemy;
				case StaticData.DISCIPLINES_INDEX.CHANNELING: return channeling;
				case StaticData.DISCIPLINES_INDEX.WEAPONCRAFTING: return weaponcrafting;
				case StaticData.DISCIPLINES_INDEX.ARMORMAKING: return armormaking;
				case StaticData.DISCIPLINES_INDEX.CRAFTSMANSHIP: return craftsmanship;
				case StaticData.DISCIPLINES_INDEX.JEWELRY: return jewelry;
				case StaticData.DISCIPLINES_INDEX.ENCHANTING: return enchanting;
				case StaticData.DISCIPLINES_INDEX.TINKERING: return tinkering;
				case StaticData.DISCIPLINES_INDEX.MASTERY: return 0;
				default: Debug.Assert("discipline index not found: {0}", dicsiplineIndex); return 0;

			}
		}

		/// <summary>
		/// The loop index is cast straight to the enum, so the order of StaticData.DISCIPLINES is
		/// taken to match the enum. The lowest nonzero index wins. For example, if only woodworking
		/// is 5, the scan stops at WOODWORKING with quantity 5. If metalworking is also 3,
		/// metalworking is chosen instead.
		/// </summary>
		private void UpdateDiscipline()
		{
			Debug.Assert(_disciplineUid == null);

			for (int i = 0; i < StaticData.DISCIPLINES.Count; i++)
			{
				int qty = GetDisciplinesQuantityFromIndex(i);
				if (qty != 0)
				{
					_disciplineIndex = (StaticData.DISCIPLINES_INDEX)i;
					_disciplineQuantity = qty;
					_disciplineUid = StaticData.DISCIPLINES[i];
					break;
				}
			}

			// When no quantity is nonzero, string.Empty marks the result as computed, the quantity
			// is 0, and the index keeps its default value.
			if (_disciplineUid == null)
			{
				_disciplineQuantity = 0;
				_disciplineUid = string.Empty;
			}
		}

		/// <summary>
		/// Field order and widths must match the writer exactly. level, levelRequirement, width and
		/// height are single bytes (0 to 255). maximum and the discipline quantities are unsigned
		/// 16-bit (0 to 65535).
		/// </summary>
		public void DeSerialize(BinaryReader reader)
		{
			uid = reader.ReadString();
			family = reader.ReadString();
			type = reader.ReadString();

			level = reader.ReadByte();
			levelRequirement = reader.ReadByte();
			cost = reader.ReadInt32();
			costGold = reader.ReadInt32();
			time = reader.ReadInt32();

			anchor = reader.ReadString();

			width = reader.ReadByte();
			height = reader.ReadByte();

			maximum = reader.ReadUInt16();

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

			appealScore = reader.ReadInt32();
			capacity = reader.ReadInt32();
			resStorage = reader.ReadInt32();
			energyCapacity = reader.ReadInt32();
			energyBonus = reader.ReadInt32();
			storage = reader.ReadInt32();

			energyItemtype = reader.ReadString();
			resource = reader.ReadString();

			fusionMax = reader.ReadInt32();

			hash = reader.ReadString();
		}
	}
}
