/*
 * Holds an item record read from a binary stream, plus lookup helpers. The pack property walks the
 * item's parent chain through the game's data service up to a root uid. It then finds the first
 * starter package whose semicolon-separated blueprint list contains that root. The result is
 * cached after the first access, including null. GetBonusAndRequiredForLevel maps a level from 1
 * to 5 to the matching bonus string and required value.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Bellanor
{
	public class ItemData
	{
        #region --- private vars ---
        /// <summary>
        /// Set once the pack search has run, so a null _pack is returned as-is instead of being
        /// searched again.
        /// </summary>
        private bool _searchPack;
        private StarterPackageData _pack;
        #endregion

        #region --- public vars ---
        public bool buildItemsParentDone;
        public string uid;
		public int level;
		public int price;
		public int power;
		public int xp;
		public string type;
		public int rare;
		public int iron;
		public int wood;
		public int leather;
		public int herb;
		public int steel;
		public int hardwood;
		public int fabric;
		public int oil;
		public int gems;
		public int mana;
		public string item1;
		public string i1t;
		public int i1q;
		public int i1c;
		public string item2;
		public string i2t;
		public int i2q;
		public int i2c;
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
		public int l1;
		public int l2;
		public int l3;
		public int l4;
		public int l5;
		public string l1B;
		public string l2B;
		public string l3B;
		public string l4B;
		public string l5B;
		public string hash;

		public string name { get { return Game.instance.text.GetItemsText(this); } }

		public StarterPackageData pack
		{
			get
			{
				if (!_searchPack)
				{
					_searchPack = true;

					var currentUid = uid;
					// Follows parent links until a uid has no parent entry or its parent is null.
					// For example, if A has parent B and B has a null parent, the walk ends with
					// currentUid = B.
					while (true)
					{
						var itemParentData = Game.instance.data.FindItemParent(currentUid);
						if (itemParentData == null || itemParentData.parent == null)
							break;
						currentUid = itemParentData.parent;
					}
					
					// If several packages list the root uid, the first one met in the dictionary's
					// enumeration is kept.
					foreach (var starterPackageData in Game.instance.data.starterPackages.Values)
					{
						if (!string.IsNullOrEmpty(starterPackageData.blueprints))
						{
							// Matching compares whole entries, so "ab;cd" contains cd but not c.
							var b = new List<string>(starterPackageData.blueprints.Split(';'));
							if (b.IndexOf(currentUid) >= 0)
							{
								_pack = starterPackageData;
								break;
							}
						}
					}
				}

				return _pack;
			}
		}
        #endregion

        #region --- public functions ---
        public void GetBonusAndRequiredForLevel(int level, out string bonus, out int required)
        {
            switch (level)
            {
                case 1:
                    bonus = l1B;
                    required = l1;
                    break;
                case 2:
                    bonus = l2B;
                    required = l2;
                    break;
                case 3:
                    bonus = l3B;
                    required = l3;
                    break;
                case 4:
                    bonus = l4B;
                    required = l4;
                    break;
                case 5:
                    bonus = l5B;
                    required = l5;
                    break;
                // Any level outside 1 to 5 falls back to the level 1 values, so both out
                // parameters are still assigned, and the level is passed to Debug.Assert.
                default:
                    bonus = l1B;
                    required = l1;
                    Debug.Assert("GetBonusAndRequiredForLevel level not found: {0}", level);
                    break;
            }
        }
        #endregion

        #region --- Serialization ---
        public void DeSerialize(BinaryReader reader)
		{
			uid = reader.ReadString();
			level = reader.ReadInt16();
			price = reader.ReadInt32();
			power = reader.ReadInt32();
			xp = reader.ReadInt32();
			type = reader.ReadString();
			// Resource costs here and l1 to l5 below are unsigned 16-bit (0 to 65535). The
			// crafting skill values are 32-bit, and i1q, i1c, i2q and i2c are single bytes.
			rare = reader.ReadUInt16();
			iron = reader.ReadUInt16();
			wood = reader.ReadUInt16();
			leather = reader.ReadUInt16();
			herb = reader.ReadUInt16();
			steel = reader.ReadUInt16();
			hardwood = reader.ReadUInt16();
			fabric = reader.ReadUInt16();
			oil = reader.ReadUInt16();
			gems = reader.ReadUInt16();
			mana = reader.ReadUInt16();
			item1 = reader.ReadString();
			i1t = reader.ReadString();
			i1q = reader.ReadByte();
			i1c = reader.ReadByte();
			item2 = reader.ReadString();
			i2t = reader.ReadString();
			i2q = reader.ReadByte();
			i2c = reader.ReadByte();
			metalworking = reader.ReadInt32();
			woodworking = reader.ReadInt32();
			textileworking = reader.ReadInt32();
			alchemy = reader.ReadInt32();
			channeling = reader.ReadInt32();
			weaponcrafting = reader.ReadInt32();
			armormaking = reader.ReadInt32();
			craftsmanship = reader.ReadInt32();
			jewelry = reader.ReadInt32();
			enchanting = reader.ReadInt32();
			tinkering = reader.ReadInt32();
			l1 = reader.ReadUInt16();
			l2 = reader.ReadUInt16();
			l3 = reader.ReadUInt16();
			l4 = reader.ReadUInt16();
			l5 = reader.ReadUInt16();
			l1B = reader.ReadString();
			l2B = reader.ReadString();
			l3B = reader.ReadString();
			l4B = reader.ReadString();
			l5B = reader.ReadString();
			hash = reader.ReadString();
		}
        #endregion
    }

	public class ItemParentData
	{
		public enum Type { Item, Worker, Secret }

		public ItemParentData() { }

		public ItemParentData(Type type, string parent)
		{
			this.type = type;
			this.parent = parent;
		}

		public Type type;
		public string parent;
	}

	public class ItemUnlockData
	{
		public enum Type { Time, Price, Recipe, Quality, Resource, Power }

		public Type type;
		public string bonus;
		public long bonusQuantity;
		public long required;
	}
}
