/*
 * Models one player-owned craftable item: per-quality stock counts and disable switches, plus
 * crafting queries that read the item's static ItemData, cached on first access, by reflection
 * over discipline and resource field names. Crafting checks walk a recipe of up to two components.
 * BuildRequirements flattens resources and components into one keyed dictionary, recursing into
 * craftable components when autoCraft is set, and HaveRequirements compares that dictionary with
 * the player's stored resources and inventory. Parallel recursive walks report the first missing
 * component, missing disciplines and total auto-craft time. Static helpers derive repair cost,
 * price, power and display name from an ItemData and a quality.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

using UnityEngine;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class InventoryItem : NetworkObject
	{
		public const int QUALITY0 = 0;
		public const int QUALITY1 = 1;
		public const int QUALITY2 = 2;
		public const int QUALITY3 = 3;
		public const int QUALITY4 = 4;
		public const int QUALITY5 = 5;
		public const int QUALITYCOUNT = 6;

		/// <summary>
		/// Ascending order matters: the first-quality searches below scan this list front to back,
		/// so they return the lowest qualifying quality.
		/// </summary>
		public static readonly List<int> QUALITIES = new List<int> { QUALITY0, QUALITY1, QUALITY2, QUALITY3, QUALITY4, QUALITY5 };

		/// <summary>
		/// Maps each equipment slot to the item type codes it accepts; IsValidType and
		/// GetRelatedItemTypes read only this table.
		/// </summary>
		public static readonly Dictionary<Customer.EquipmentType, List<string>> ITEM_TYPES = new Dictionary<Customer.EquipmentType, List<string>>
		{
			{ Customer.EquipmentType.Weapon,		new List<string>() { "ws", "wd", "wa", "wm", "wp", "wt", "wb", "wg" } },
			{ Customer.EquipmentType.BodyArmor,		new List<string>() { "ah", "am", "al" } },
			{ Customer.EquipmentType.HelmetArmor,	new List<string>() { "hh", "hl" } },
			{ Customer.EquipmentType.GloveArmor,	new List<string>() { "gh", "gl" } },
			{ Customer.EquipmentType.BootArmor,		new List<string>() { "bh", "bl" } },
			{ Customer.EquipmentType.Usable,		new List<string>() { "uw", "us", "up", "uh" } },
			{ Customer.EquipmentType.Jewelry,		new List<string>() { "s", "xl", "xp", "xr" } }
		};

		/// <summary>
		/// Tests the type against each of the seven lists in turn; a code absent from all of them,
		/// null included, returns false.
		/// </summary>
		public static bool IsValidType(string type)
		{
			if (ITEM_TYPES[Customer.EquipmentType.Weapon].Contains(type))
				return true;
			if (ITEM_TYPES[Customer.EquipmentType.BodyArmor].Contains(type))
				return true;
			if (ITEM_TYPES[Customer.EquipmentType.HelmetArmor].Contains(type))
				return true;
			if (ITEM_TYPES[Customer.EquipmentType.GloveArmor].Contains(type))
				return true;
			if (ITEM_TYPES[Customer.EquipmentType.BootArmor].Contains(type))
				return true;
			if (ITEM_TYPES[Customer.EquipmentType.Usable].Contains(type))
				return true;
			if (ITEM_TYPES[Customer.EquipmentType.Jewelry].Contains(type))
				return true;

			return false;
		}

		/// <summary>
		/// Uses the dictionary indexer, so an equipment type without an entry throws
		/// KeyNotFoundException rather than returning an empty list.
		/// </summary>
		public static List<string> GetRelatedItemTypes(Customer.EquipmentType type)
		{
			return ITEM_TYPES[type];
		}

		[NetworkObjectAttributeAlias("uid")]
		public string Uid;

		/// <summary>
		/// Q through Q5 hold stock counts for qualities 0 to 5; disableQ0 to disableQ5 switch a
		/// quality off for the selection helpers below.
		/// </summary>
		[NetworkObjectAttributeAlias("q")]
		public Field<long> Q;

		[NetworkObjectAttributeAlias("q1")]
		public Field<long> Q1;

		[NetworkObjectAttributeAlias("q2")]
		public Field<long> Q2;

		[NetworkObjectAttributeAlias("q3")]
		public Field<long> Q3;

		[NetworkObjectAttributeAlias("q4")]
		public Field<long> Q4;

		[NetworkObjectAttributeAlias("q5")]
		public Field<long> Q5;

		[NetworkObjectAttributeAlias("disQ0")]
		public Field<bool> disableQ0;

		[NetworkObjectAttributeAlias("disQ1")]
		public Field<bool> disableQ1;

		[NetworkObjectAttributeAlias("disQ2")]
		public Field<bool> disableQ2;

		[NetworkObjectAttributeAlias("disQ3")]
		public Field<bool> disableQ3;

		[NetworkObjectAttributeAlias("disQ4")]
		public Field<bool> disableQ4;

		[NetworkObjectAttributeAlias("disQ5")]
		public Field<bool> disableQ5;

		[NetworkObjectAttributeAlias("canCraft")]
		public Field<bool> CanCraft;

		[NetworkObjectAttributeAlias("crafted")]
		public Field<long> Crafted;

		[NetworkObjectAttributeAlias("sold")]
		public Field<long> SoldCount;

		[NetworkObjectAttributeAlias("traded")]
		public Field<long> TradedCount;

		[NetworkObjectAttributeAlias("level")]
		public Field<long> Level;

		[NetworkObjectAttributeAlias("bTime")]
		public Field<float> BTime;

		[NetworkObjectAttributeAlias("price")]
		public Field<long> Price;

		[NetworkObjectAttributeAlias("mQual")]
		public Field<long> MinQuality;

		[NetworkObjectAttributeAlias("isFav")]
		public Field<bool> IsFavorite;

		[NetworkObjectAttributeAlias("mRes")]
		public Field<Dictionary<string, object>> ModifiedResources;

		[NetworkObjectAttributeAlias("mPwr")]
		public Field<Dictionary<string, object>> EquipPowers;

		[NetworkObjectAttributeAlias("lCraft")]
		public Field<long> LastCraft;

		[NetworkObjectAttributeAlias("uDate")]
		public Field<long> UnlockDate;

		private ItemData _itemData;

		private bool _isNew = true;

		public InventoryItem()
		{
		}

		/// <summary>
		/// Resolved from game data on first read and cached in _itemData; a null lookup is not
		/// cached, so it is retried on the next read.
		/// </summary>
		public ItemData itemData
		{
			get
			{
				if (_itemData == null)
				{
					_itemData = Game.instance.data.FindItem(Uid);
				}
				return _itemData;
			}
		}

		/// <summary>
		/// For each discipline except mastery, the item's required amount is divided by the
		/// player's effective level, and the result is scaled by 60000. The effective level is the
		/// smaller of the discipline modifier and its _capacity modifier. Example: required 10,
		/// modifier 8, capacity 5 gives 10 / 5 * 60000 = 120000. With BTime 0.5 that becomes 60000,
		/// which is kept unless minimumCraftTimeSeconds times 1000 is larger.
		/// </summary>
		public float craftingTime
		{
			get
			{
				float discTotal = 0;
				foreach (string discUid in StaticData.DISCIPLINES.Where(x => x != "mastery"))
				{
					float required = (int)GetDataField(discUid);
					string capKey = discUid + "_capacity";
					float playerCap = Math.Min((long)Game.instance.user.Modifier.value[discUid], (long)Game.instance.user.Modifier.value[capKey]);
					if (required > 0)
					{
						if (playerCap > 0)
						{
							discTotal += (required / playerCap) * 60000;
						}
						else
						{
							// A required discipline with zero effective level makes the item
							// uncraftable, reported as -1 instead of a time.
							return -1;
						}
					}
				}
				return Mathf.Max(Game.instance.data.Constants.minimumCraftTimeSeconds * 1000, discTotal * BTime.value);
			}
		}

		/// <summary>
		/// Adds the auto time of each component that is not "si" and that the player holds as an
		/// inventory item. This recurses down the recipe through each component's own
		/// craftingTimeAuto.
		/// </summary>
		public float craftingTimeAuto
		{
			get
			{
				float total = craftingTime;
				InventoryItem item;
				ItemData comp;
				if (!string.IsNullOrEmpty(itemData.item1))
				{
					comp = Game.instance.data.FindItem(itemData.item1);
					if (comp.type != "si")
					{
						item = Game.instance.user.FindInventoryItemByUid(comp.uid);
						if (item != null)
						{
							total += item.craftingTimeAuto;
						}
					}
				}
				if (!string.IsNullOrEmpty(itemData.item2))
				{
					comp = Game.instance.data.FindItem(itemData.item2);
					if (comp.type != "si")
					{
						item = Game.instance.user.FindInventoryItemByUid(comp.uid);
						if (item != null)
						{
							total += item.craftingTimeAuto;
						}
					}
				}
				return total;
			}
		}

		public string TextureName
		{
			get
			{
				return this.Uid;
			}
		}

		public long TotalQuantity()
		{
			return TotalQuantity(0);
		}

		/// <summary>
		/// Sums the stock of every quality at or above minQuality, disabled ones included:
		/// minQuality 3 gives Q3 + Q4 + Q5, and a value above 5 gives 0.
		/// </summary>
		public long TotalQuantity(long minQuality)
		{
			long total = 0;
			if (minQuality <= QUALITY0)
				total += Q.value;
			if (minQuality <= QUALITY1)
				total += Q1.value;
			if (minQuality <= QUALITY2)
				total += Q2.value;
			if (minQuality <= QUALITY3)
				total += Q3.value;
			if (minQuality <= QUALITY4)
				total += Q4.value;
			if (minQuality <= QUALITY5)
				total += Q5.value;
			return total;
		}

		public ItemParentData parent
		{
			get
			{
				return Game.instance.data.FindItemParent(Uid);
			}
		}

		public ItemUnlockData GetUnlock(long level)
		{
			return Game.instance.data.FindItemUnlock(Uid, Convert.ToInt32(level));
		}

		/// <summary>
		/// Returns unlock data for the next level, so level 2 looks up unlock 3; from level 5 up
		/// there is none and null is returned.
		/// </summary>
		public ItemUnlockData currentUnlock
		{
			get
			{
				if (Level < 5)
				{
					return GetUnlock(Level.value + 1);
				}
				return null;
			}
		}

		/// <summary>
		/// Any value outside 1 to 5 falls to the default branch and reads quality 0;
		/// AddQuantityForQuality, IsQualityDisabled and ToggleQuality map qualities the same way.
		/// </summary>
		public long GetQuantityForQuality(int quality)
		{
			switch (quality)
			{
				case QUALITY0: default: return Q.value;
				case QUALITY1: return Q1.value;
				case QUALITY2: return Q2.value;
				case QUALITY3: return Q3.value;
				case QUALITY4: return Q4.value;
				case QUALITY5: return Q5.value;
			}
		}

        /// <summary>
        /// Writes through Set, so a negative quantity lowers the stock for that quality.
        /// </summary>
        public void AddQuantityForQuality(long quantity, long quality)
		{
			switch (quality)
			{
				case QUALITY0: default: Q.Set(Q.value + quantity); break;
				case QUALITY1: Q1.Set(Q1.value + quantity); break;
				case QUALITY2: Q2.Set(Q2.value + quantity); break;
				case QUALITY3: Q3.Set(Q3.value + quantity); break;
				case QUALITY4: Q4.Set(Q4.value + quantity); break;
				case QUALITY5: Q5.Set(Q5.value + quantity); break;
			}
		}

		public bool IsQualityDisabled(int quality)
		{
			switch (quality)
			{
				case QUALITY0: default: return disableQ0.value;
				case QUALITY1: return disableQ1.value;
				case QUALITY2: return disableQ2.value;
				case QUALITY3: return disableQ3.value;
				case QUALITY4: return disableQ4.value;
				case QUALITY5: return disableQ5.value;
			}
		}

		/// <summary>
		/// Flips the disable flag for the quality and returns its new value, true meaning it is now
		/// disabled.
		/// </summary>
		public bool ToggleQuality(int quality)
		{
			switch (quality)
			{
				case QUALITY0: default: disableQ0.Set(!disableQ0.value); return disableQ0.value;
				case QUALITY1: disableQ1.Set(!disableQ1.value); return disableQ1.value;
				case QUALITY2: disableQ2.Set(!disableQ2.value); return disableQ2.value;
				case QUALITY3: disableQ3.Set(!disableQ3.value); return disableQ3.value;
				case QUALITY4: disableQ4.Set(!disableQ4.value); return disableQ4.value;
				case QUALITY5: disableQ5.Set(!disableQ5.value); return disableQ5.value;
			}
		}

		/// <summary>
		/// Returns the lowest quality with positive stock that is not disabled, or -1 when none
		/// qualifies; the overload below also skips qualities under minQual.
		/// </summary>
		public int GetFirstQualityThatHasQuantity()
		{
			foreach (int quality in QUALITIES)
				if (GetQuantityForQuality(quality) > 0 && !IsQualityDisabled(quality))
					return quality;
			return -1;
		}

		public int GetFirstQualityThatHasQuantity(long minQual)
		{
			foreach (int quality in QUALITIES)
				if (quality >= minQual && GetQuantityForQuality(quality) > 0 && !IsQualityDisabled(quality))
					return quality;
			return -1;
		}

		public bool HasQuantityOfAny()
		{
			foreach (int quality in QUALITIES)
				if (GetQuantityForQuality(quality) > 0 && !IsQualityDisabled(quality))
					return true;
			return false;
		}

		/// <summary>
		/// Works like HasQuantityOfAny() but ignores the qualities listed in exceptThese; an empty
		/// list acts as no filter.
		/// </summary>
		public bool HasQuantityOfAny(List<int> exceptThese)
		{
			foreach (int quality in QUALITIES)
				if (!IsFilteredQuality(exceptThese, quality) && GetQuantityForQuality(quality) > 0 && !IsQualityDisabled(quality))
					return true;
			return false;
		}

		private bool IsFilteredQuality(List<int> filters, int qualityIndex)
		{
			foreach(int quality in filters)
				if(quality == qualityIndex)
					return true;
			return false;
		}

		/// <summary>
		/// Takes the higher result of the two components; a recipe with neither component yields
		/// QUALITY0.
		/// </summary>
		public int GetHighestComponentsQuality()
		{
			int resultQ1 = GetHighestComponentQuality(itemData.item1, itemData.i1q, itemData.i1c);
			int resultQ2 = GetHighestComponentQuality(itemData.item2, itemData.i2q, itemData.i2c);
			return resultQ1 > resultQ2 ? resultQ1 : resultQ2;
		}

		/// <summary>
		/// Walks upward from the required quality, subtracting the component's stock at each level
		/// from the needed count, which is the recipe count plus this item's modifier. It returns
		/// the first quality above both the required quality and the component's MinQuality where
		/// cumulative stock covers the need. Example: need 3 at quality 1 with Q1 = 1, Q2 = 1, Q3 =
		/// 5 and MinQuality 0; remaining goes 2, 1, -4, so 3 is returned. If quality 1 alone covers
		/// the need, the loop ends there and QUALITY0 is returned.
		/// </summary>
		private int GetHighestComponentQuality(string itemUid, long quality, long quantity)
		{
			if (!string.IsNullOrEmpty(itemUid))
			{
				long modResource = 0;
				if (ModifiedResources.value.ContainsKey(itemUid))
				{
					modResource += (long)ModifiedResources.value[itemUid];
				}
				InventoryItem item = Game.instance.user.FindInventoryItemByUid(itemUid);
				if (item != null)
				{
					long remaining = quantity + modResource;
					for (int iQuality = (int)quality; remaining > 0 && iQuality <= QUALITY5; iQuality++)
					{
						remaining -= item.GetQuantityForQuality(iQuality);
						if (remaining <= 0 && iQuality > quality && iQuality > item.MinQuality)
						{
							return iQuality;
						}
					}
				}
			}
			return QUALITY0;
		}

		/// <summary>
		/// Adds (value + modifier) * quantity under key, taking the modifier from ModifiedResources
		/// for uid, or 0 when absent. An existing key only grows in quantity and keeps its first
		/// quality. Example: value 4, modifier -1 and quantity 3 add 9.
		/// </summary>
		private void AddRequirement(
			Dictionary<string, Requirement> requirements,
			string key,
			string uid,
			Requirement.Type type,
			long value,
			long quantity,
			long quality)
		{
			long modResource = 0;
			if (ModifiedResources.value.ContainsKey(uid))
			{
				modResource += (long)ModifiedResources.value[uid];
			}
			if (requirements.ContainsKey(key))
			{
				requirements[key].quantity += (value + modResource) * quantity;
			}
			else
			{
				requirements.Add(key, new Requirement(uid, type, (value + modResource) * quantity, quality));
			}
		}

		/// <summary>
		/// Flattens the recipe for quantity units into one dictionary, keyed by resource uid or by
		/// component uid followed by its quality. With autoCraft, a component that is not "si" is
		/// replaced by its own requirements for (count + modifier) * quantity units, recursing into
		/// the same dictionary. Null is returned when such a component is not held, not craftable
		/// or has MinQuality below the required quality. A caller-supplied dictionary may already
		/// hold entries added before a null return.
		/// </summary>
		public Dictionary<string, Requirement> BuildRequirements(long quantity, bool autoCraft = false, Dictionary<string, Requirement> requirements = null)
		{
			if (requirements == null)
			{
				requirements = new Dictionary<string, Requirement>();
			}
			foreach (KeyValuePair<string, long> reqResource in this.Resources)
			{
				AddRequirement(requirements,
					reqResource.Key,
					reqResource.Key,
					Requirement.Type.Resource,
					reqResource.Value,
					quantity,
					0);
			}
			if(!string.IsNullOrEmpty(itemData.item1))
			{
				string itemUid = itemData.item1;
				long itemQuality = itemData.i1q;
				// Without autoCraft, or for a "si" component, the component is needed as stock.
				// The key joins uid and quality as a string, so each quality of a component is
				// counted separately.
				if (itemData.i1t == "si" || !autoCraft)
				{
					AddRequirement(requirements, itemUid + itemQuality, itemUid, Requirement.Type.Item, itemData.i1c, quantity, itemQuality);
				}
				else
				{
					InventoryItem item = Game.instance.user.FindInventoryItemByUid(itemUid);
					if (item != null && item.CanCraft && item.MinQuality >= itemQuality)
					{
						long modResource = 0;
						if (ModifiedResources.value.ContainsKey(itemUid))
						{
							modResource += (long)ModifiedResources.value[itemUid];
						}
						// The scaled count goes down one level; nested items apply their own
						// ModifiedResources, so modifiers take effect per recipe level.
						if (item.BuildRequirements(
							(itemData.i1c + modResource) * quantity,
							autoCraft, requirements) == null)
						{
							return null;
						}
					}
					else
					{
						return null;
					}

				}
			}
			if (!string.IsNullOrEmpty(itemData.item2))
			{
				string itemUid = itemData.item2;
				long itemQuality = itemData.i2q;
				if (itemData.i2t == "si" || !autoCraft)
				{
					AddRequirement(requirements, itemUid + itemQuality, itemUid, Requirement.Type.Item, itemData.i2c, quantity, itemQuality);
				}
				else
				{
					InventoryItem item = Game.instance.user.FindInventoryItemByUid(itemUid);
					if (item != null && item.CanCraft && item.MinQuality >= itemQuality)
					{
						long modResource = 0;
						if (ModifiedResources.value.ContainsKey(itemUid))
						{
							modResource += (long)ModifiedResources.value[itemUid];
						}
						if (item.BuildRequirements(
							(itemData.i2c + modResource) * quantity,
							autoCraft, requirements) == null)
						{
							return null;
						}
					}
					else
					{
						return null;
					}
				}
			}
			return requirements;
		}

		/// <summary>
		/// Checks only this item's own disciplines, then the flattened requirements. Each resource
		/// needs Stored of at least the quantity, and each item needs enough stock at or above the
		/// required quality through TotalQuantity. With skipResources, both resources and "si"
		/// items are passed over. Any shortfall returns false at once.
		/// </summary>
		public bool HaveRequirements(
			long quantity = 1,
			bool autoCraft = false, 
			bool skipResources = false, 
			Dictionary<string, long> usedResources = null)
		{
			if (!HaveDisciplines(Game.instance.user.CurrentDisciplines))
				return false;

			Dictionary<string, Requirement> requirements = BuildRequirements(quantity, autoCraft);
			if (requirements == null)
				return false;

			foreach (Requirement requirement in requirements.Values)
			{
				if (requirement.type == Requirement.Type.Resource)
				{
					if(skipResources)
					{
						continue;
					}
					Resource resource = Game.instance.user.FindResourceByUid(requirement.uid);
					if (resource == null || resource.Stored < requirement.quantity)
					{
						return false;
					}
				}
				else
				{
					ItemData iData = Game.instance.data.FindItem(requirement.uid);
					if (skipResources && iData.type == "si")
					{
						continue;
					}
					InventoryItem invItem = Game.instance.user.FindInventoryItemByUid(requirement.uid);
					if (invItem == null || invItem.TotalQuantity(requirement.quality) < requirement.quantity)
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// One flattened entry from BuildRequirements: quantity is the total of all merged
		/// contributions, and quality is the lowest stock quality that counts toward it.
		/// </summary>
		public class Requirement
		{
			public enum Type
			{
				Resource,
				Item
			}

			public Requirement(
				string uid,
				Requirement.Type type,
				long quantity,
				long quality)
			{
				this.uid = uid;
				this.type = type;
				this.quantity = quantity;
				this.quality = quality;
			}
			public string uid;
			public Requirement.Type type;
			public long quantity;
			public long quality;
		}

		/// <summary>
		/// Identifies the component that MissingAutoItemRequirement reports, together with the
		/// quality the recipe asks of it.
		/// </summary>
		public class MissingItemRequirement
		{
			public ItemData iData;
			public long quality;

			public MissingItemRequirement(ItemData iData, long quality)
			{
				this.iData = iData;
				this.quality = quality;
			}
		}

		/// <summary>
		/// Searches the recipe depth first, item1 before item2, skipping "si" components. It
		/// returns the first component that is not held, not craftable or has MinQuality below the
		/// required quality, searching inside held components before moving on. Null means the
		/// whole chain can be auto-crafted.
		/// </summary>
		public MissingItemRequirement MissingAutoItemRequirement()
		{
			InventoryItem item;
			if (!string.IsNullOrEmpty(itemData.item1) && itemData.i1t != "si")
			{
				item = Game.instance.user.FindInventoryItemByUid(itemData.item1);
				if (item == null || !item.CanCraft || item.MinQuality < itemData.i1q)
				{
					return new MissingItemRequirement(Game.instance.data.FindItem(itemData.item1), itemData.i1q);
				}
				else
				{
					MissingItemRequirement mir = item.MissingAutoItemRequirement();
					if(mir != null)
					{
						return mir;
					}
				}
			}
			if (!string.IsNullOrEmpty(itemData.item2) && itemData.i2t != "si")
			{
				item = Game.instance.user.FindInventoryItemByUid(itemData.item2);
				if (item == null || !item.CanCraft || item.MinQuality < itemData.i2q)
				{
					return new MissingItemRequirement(Game.instance.data.FindItem(itemData.item2), itemData.i2q);
				}
				else
				{
					MissingItemRequirement mir = item.MissingAutoItemRequirement();
					if (mir != null)
					{
						return mir;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// currentDisciplines must contain every discipline the item requires, or the dictionary
		/// indexer throws. With autoCraft, each component that is not "si" must be held, craftable
		/// and pass the same check recursively.
		/// </summary>
		public bool HaveDisciplines(Dictionary<string, bool> currentDisciplines, bool autoCraft = false)
		{
			foreach (KeyValuePair<string, long> disc in this.Disciplines)
			{
				if (currentDisciplines[disc.Key] == false)
					return false;
			}
			if (autoCraft)
			{
				InventoryItem invItem;
				ItemData iData;
				if (!string.IsNullOrEmpty(itemData.item1))
				{
					iData = Game.instance.data.FindItem(itemData.item1);
					if (iData.type != "si")
					{
						invItem = Game.instance.user.FindInventoryItemByUid(iData.uid);
						if (invItem != null && invItem.CanCraft)
						{
							bool have = invItem.HaveDisciplines(currentDisciplines, true);
							if (!have)
								return false;
						}
						else
						{
							return false;
						}
					}
				}
				if (!string.IsNullOrEmpty(itemData.item2))
				{
					iData = Game.instance.data.FindItem(itemData.item2);
					if (iData.type != "si")
					{
						invItem = Game.instance.user.FindInventoryItemByUid(iData.uid);
						if (invItem != null && invItem.CanCraft)
						{
							bool have = invItem.HaveDisciplines(currentDisciplines, true);
							if (!have)
								return false;
						}
						else
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Rebuilt on every read; a discipline counts as missing when either its modifier or its
		/// _capacity modifier is 0.
		/// </summary>
		public List<string> MissingDisciplines
		{
			get
			{
				List<string> missing = new List<string>();
				foreach (KeyValuePair<string, long> disc in Disciplines)
				{
					if ((long)Game.instance.user.Modifier.value[disc.Key] == 0 || (long)Game.instance.user.Modifier.value[disc.Key + "_capacity"] == 0)
					{
						missing.Add(disc.Key);
					}
				}

				return missing;
			}
		}

		/// <summary>
		/// Starts from MissingDisciplines, which returns a new list, and adds disciplines required
		/// by the immediate components that are not "si", read by reflection. It looks only one
		/// level down, and Contains keeps each entry once.
		/// </summary>
		public List<string> MissingAutoDisciplines
		{
			get
			{
				List<string> missing = MissingDisciplines;

				ItemData iData;
				if (!string.IsNullOrEmpty(itemData.item1))
				{
					iData = Game.instance.data.FindItem(itemData.item1);
					if (iData.type != "si")
					{
						Type idType = iData.GetType();
						foreach (string discUid in StaticData.DISCIPLINES.Where(x => x != "mastery"))
						{
							System.Reflection.FieldInfo field = idType.GetField(discUid);
							long quantity = (int)field.GetValue(iData);
							if (quantity != 0)
							{
								if ((long)Game.instance.user.Modifier.value[discUid] == 0 || (long)Game.instance.user.Modifier.value[discUid + "_capacity"] == 0)
								{
									if (!missing.Contains(discUid))
									{
										missing.Add(discUid);
									}
								}
							}
						}
					}
				}
				if (!string.IsNullOrEmpty(itemData.item2))
				{
					iData = Game.instance.data.FindItem(itemData.item2);
					if (iData.type != "si")
					{
						Type idType = iData.GetType();
						foreach (string discUid in StaticData.DISCIPLINES.Where(x => x != "mastery"))
						{
							System.Reflection.FieldInfo field = idType.GetField(discUid);
							long quantity = (int)field.GetValue(iData);
							if (quantity != 0)
							{
								if ((long)Game.instance.user.Modifier.value[discUid] == 0 || (long)Game.instance.user.Modifier.value[discUid + "_capacity"] == 0)
								{
									if (!missing.Contains(discUid))
									{
										missing.Add(discUid);
									}
								}
							}
						}
					}
				}

				return missing;
			}
		}

		/// <summary>
		/// Lazy iterator: reflection runs on each enumeration and yields each resource named in
		/// StaticData.RESOURCES whose int field on ItemData is non-zero. Every name must match an
		/// int field, since GetValue's result is unboxed to int.
		/// </summary>
		public IEnumerable<KeyValuePair<string, long>> Resources
		{
			get
			{
				Type idType = itemData.GetType();
				foreach (string resourceUid in StaticData.RESOURCES)
				{
					System.Reflection.FieldInfo field = idType.GetField(resourceUid);
					int quantity = (int)field.GetValue(itemData);
					if (quantity != 0)
					{
						yield return new KeyValuePair<string, long>(resourceUid, quantity);
					}
				}
			}
		}

		/// <summary>
		/// Runs the same reflective scan over disciplines, skipping mastery, so craftingTime,
		/// HaveDisciplines and MissingDisciplines see the same set.
		/// </summary>
		public IEnumerable<KeyValuePair<string, long>> Disciplines
		{
			get
			{
				Type idType = itemData.GetType();
				foreach (string disciplinesUid in StaticData.DISCIPLINES.Where(x => x != "mastery"))
				{
					System.Reflection.FieldInfo field = idType.GetField(disciplinesUid);
					long quantity = (int)field.GetValue(itemData);
					if (quantity != 0)
					{
						yield return new KeyValuePair<string, long>(disciplinesUid, quantity);
					}
				}
			}
		}

		/// <summary>
		/// Returns the boxed value of the public ItemData field with this name, or null when no
		/// such field exists.
		/// </summary>
		public object GetDataField(string name)
		{
			Type idType = itemData.GetType();
			System.Reflection.FieldInfo field = idType.GetField(name);
			if (field != null)
			{
				return field.GetValue(itemData);
			}
			return null;
		}

		/// <summary>
		/// True only while _isNew is set, fewer than 86400000 ms (24 hours) have passed since
		/// UnlockDate, and nothing has been crafted. Setting false hides the item; setting true
		/// cannot override the other two conditions.
		/// </summary>
		public bool IsNew
		{
			get { 
				return _isNew && 
					(UnlockDate + 86400000) > (DateTime.Now - Utils.EpochTime).TotalMilliseconds &&
					Crafted == 0; 
			}
			set { _isNew = value; }
		}

		/// <summary>
		/// Returns the later of the last craft time and the unlock time.
		/// </summary>
		public long LastActivity
		{ 
			get
			{
				return LastCraft > UnlockDate ? LastCraft : UnlockDate;
			}
			
		}

		/// <summary>
		/// Excludes only the "si" and "ch" type codes; every other type counts.
		/// </summary>
		public bool IsNormalItem
		{
			get
			{
				return itemData.type != "si" && itemData.type != "ch";
			}
		}

		public static long CalculateRepairCost(InventoryItemProxy itemProxy)
		{
			// Reads through the itemData property, so the data is looked up if not yet cached.
			return CalculateRepairCost(itemProxy.InventoryItem.itemData, itemProxy.Quality);
		}

		public static long CalculateRepairCost(string itemUid, int itemQuality)
		{
			ItemData iData = Game.instance.data.FindItem(itemUid);
			return CalculateRepairCost(iData, itemQuality);
		}

		/// <summary>
		/// Curves the base price, multiplies it by a tenth of the quality's multiplier, floors the
		/// result and keeps at least 1. Example: a curved value of 250 with multiplier 2 gives 250
		/// * 0.2 = 50. A quality outside 0 to 5 leaves the curved value unscaled.
		/// </summary>
		public static long CalculateRepairCost(ItemData itemData, int itemQuality)
		{
			double curvedItemValue = Utils.applySegmentedCurve(Game.instance.data.repairCurves, itemData.price);
			switch (itemQuality)
			{
				case InventoryItem.QUALITY0:
					curvedItemValue *= Game.instance.data.Constants.quality0Multiplier * 0.1d;
					break;
				case InventoryItem.QUALITY1:
					curvedItemValue *= Game.instance.data.Constants.quality1Multiplier * 0.1d;
					break;
				case InventoryItem.QUALITY2:
					curvedItemValue *= Game.instance.data.Constants.quality2Multiplier * 0.1d;
					break;
				case InventoryItem.QUALITY3:
					curvedItemValue *= Game.instance.data.Constants.quality3Multiplier * 0.1d;
					break;
				case InventoryItem.QUALITY4:
					curvedItemValue *= Game.instance.data.Constants.quality4Multiplier * 0.1d;
					break;
				case InventoryItem.QUALITY5:
					curvedItemValue *= Game.instance.data.Constants.quality5Multiplier * 0.1d;
					break;
			}
			return (long)Math.Max(1d, Math.Floor(curvedItemValue));
		}

		/// <summary>
		/// Returns the price times the quality multiplier, floored; an unknown quality uses the
		/// quality 0 multiplier, as in GetItemPower.
		/// </summary>
		public static long FindItemPriceByQuality(ItemData iData, long quality)
		{
			ConstantsData data = Game.instance.data.constants;
			switch (quality)
			{
				case InventoryItem.QUALITY0:
					return (long)Math.Floor(iData.price * data.quality0Multiplier);
				case InventoryItem.QUALITY1:
					return (long)Math.Floor(iData.price * data.quality1Multiplier);
				case InventoryItem.QUALITY2:
					return (long)Math.Floor(iData.price * data.quality2Multiplier);
				case InventoryItem.QUALITY3:
					return (long)Math.Floor(iData.price * data.quality3Multiplier);
				case InventoryItem.QUALITY4:
					return (long)Math.Floor(iData.price * data.quality4Multiplier);
				case InventoryItem.QUALITY5:
					return (long)Math.Floor(iData.price * data.quality5Multiplier);
				default:
					return (long)Math.Floor(iData.price * data.quality0Multiplier);
			}
		}

		/// <summary>
		/// Math.Round defaults to rounding halves to even, so a product of 2.5 gives 2 and 3.5
		/// gives 4.
		/// </summary>
		public static double GetItemPower(ItemData iData, long quality)
		{
			ConstantsData data = Game.instance.data.constants;
			switch (quality)
			{
				case InventoryItem.QUALITY0:
					return Math.Round(iData.power * data.quality0EquipMultiplier);
				case InventoryItem.QUALITY1:
					return Math.Round(iData.power * data.quality1EquipMultiplier);
				case InventoryItem.QUALITY2:
					return Math.Round(iData.power * data.quality2EquipMultiplier);
				case InventoryItem.QUALITY3:
					return Math.Round(iData.power * data.quality3EquipMultiplier);
				case InventoryItem.QUALITY4:
					return Math.Round(iData.power * data.quality4EquipMultiplier);
				case InventoryItem.QUALITY5:
					return Math.Round(iData.power * data.quality5EquipMultiplier);
				default:
					return Math.Round(iData.power * data.quality0EquipMultiplier);
			}
		}

		/// <summary>
		/// Quality 0 or below gets no prefix; otherwise the prefix text is looked up under a key
		/// built from the number, such as item_quality_3 for quality 3.
		/// </summary>
		public static string GetItemName(ItemData iData, long quality)
		{
			string prefix = quality > 0 ? Game.instance.data.GetText("item_quality_" + quality) + " " : string.Empty;
			if(!string.IsNullOrEmpty(prefix))
				prefix = string.Format("{0} ", prefix);
			return string.Format("{0}{1}", Utils.FormatTitle(prefix), Utils.FormatTitle(iData.name));
		}
	}
}
