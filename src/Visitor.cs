/*
 * Holds the synced fields of one shop visitor and turns them into prices and energy costs for the
 * actions on it. Selling, surcharging and discounting adjust prices, and bargaining lowers the buy
 * price step by step. Energy costs for surcharge, discount, bargain and suggest all go through one
 * private formula. That formula starts from item level, scales by the customer's proficiency for
 * the item type, then adjusts for the customer's intelligence and patience. Game rules come from
 * Game.instance.data.Constants, and the customer record is looked up again by Uid on every access.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Visitor : NetworkObject
	{
		/// <summary>
		/// Searches the user's customers by Uid each time it is read, so it follows Uid after a
		/// Reset or resync.
		/// </summary>
		public Customer Customer
		{
			get
			{
				return Game.instance.user.FindCustomerByUid(Uid);
			}
		}

		public const string SELLER = "seller";
		public const string BUYER = "buyer";

		/// <summary>
		/// Each field below carries the short key given in its alias attribute, e.g. "isCom" for
		/// HasBeenComplimented.
		/// </summary>
		[NetworkObjectAttributeAlias("index")]
		public long Index;

		[NetworkObjectAttributeAlias("locked")]
		public bool IsLocked;

		[NetworkObjectAttributeAlias("uid")]
		public Field<string> Uid;
		[NetworkObjectAttributeAlias("type")]
		public string Type;
		[NetworkObjectAttributeAlias("isCom")]
		public Field<bool> HasBeenComplimented;
		[NetworkObjectAttributeAlias("isDis")]
		public Field<bool> HasBeenDiscounted;
		[NetworkObjectAttributeAlias("isSur")]
		public Field<bool> HasBeenSurcharged;
		[NetworkObjectAttributeAlias("level")]
		public long Level;
		[NetworkObjectAttributeAlias("bargain")]
		public Field<long> BargainCount;
		[NetworkObjectAttributeAlias("surcharge")]
		public Field<long> Surcharge;
		[NetworkObjectAttributeAlias("discount")]
		public Field<long> Discount;
		[NetworkObjectAttributeAlias("reqUid")]
		public string RequestedUid;
		[NetworkObjectAttributeAlias("cCh")]
		public Field<long> CountChange;
		[NetworkObjectAttributeAlias("seed")]
		public long Seed;
		[NetworkObjectAttributeAlias("reqQual")]
		public long RequestedQuality;
		/// <summary>
		/// Read by GetRackBonus as comma-prefixed "type:number" pairs.
		/// </summary>
		[NetworkObjectAttributeAlias("racks")]
		public string RackBonuses;

		/// <summary>
		/// Raised through Utils.Fire by TransactionSucceed.
		/// </summary>
		public Action onTransactionSucceed;

		/// <summary>
		/// Clears the request and negotiation fields; Index, IsLocked, Seed, Surcharge, Discount
		/// and RackBonuses keep their values.
		/// </summary>
		public void Reset()
		{
			Uid.Set(null);
			Type = null;
			HasBeenComplimented.Set(false);
			HasBeenDiscounted.Set(false);
			HasBeenSurcharged.Set(false);
			Level = 0;
			BargainCount.Set(0);
			CountChange.Set(0);
			RequestedUid = null;
			RequestedQuality = 0;
		}

		/// <summary>
		/// Keeps items in stock that the customer can use and that are not enabled for quality. It
		/// excludes the exact requested item at the requested quality, so the same item at another
		/// quality is allowed. Item level minus visitor Level must lie in the min/max suggest delta
		/// range; e.g. Level 10 and item level 12 give delta 2.
		/// </summary>
		public List<InventoryItemProxy> GetSuggestableItems()
		{
			var itemData = Game.instance.data.FindItem(RequestedUid);
			var list = new List<InventoryItemProxy>(Game.instance.user.InventoryProxy.Where(item =>
			{
				int deltaLevel = item.InventoryItem.itemData.level - (int)Level;
				return item.Quantity > 0 && Customer.CanUseItemType(item.ItemData.type) && 
				 	 (itemData.uid != item.InventoryItem.itemData.uid || item.Quality != RequestedQuality)  &&
					!item.IsQualityDisabled &&
					deltaLevel >= Game.instance.data.Constants.minCustomerSuggestLevelDelta &&
					deltaLevel <= Game.instance.data.Constants.maxCustomerSuggestLevelDelta;
			}));
			// Comparing y to x puts the highest price per suggest-energy point first; the divisor
			// is never below 1 because GetSuggestEnergyCost returns at least 1.
			list.Sort((x,y)=>
			{
				float rationX = x.Price / GetSuggestEnergyCost(x.ItemData);
				return ((float)(y.Price / GetSuggestEnergyCost(y.ItemData))).CompareTo(rationX);
			});
			return list;
		}

		/// <summary>
		/// Starts from the inventory price when a proxy is given, else the catalogue price.
		/// Surcharge wins over discount, so only one ratio applies; e.g. price 100 with a surcharge
		/// ratio of 1.25 gives 125.
		/// </summary>
		public long GetSellPrice(ItemData itemData, InventoryItemProxy requestedItem)
		{
			double price = Convert.ToDouble(requestedItem != null ? requestedItem.Price : itemData.price);

			if(HasBeenSurcharged)
			{
				price = Utils.RealRound((float)price * Game.instance.data.Constants.surchargeRatio);
			}
			else if(HasBeenDiscounted)
			{
				price = Utils.RealRound((float)price * Game.instance.data.Constants.discountRatio);
			}

			return (long)price;
		}

		/// <summary>
		/// Base is floor(price × sellerBaseRatio), and each bargain removes at least 1. E.g. price
		/// 100, base ratio 0.5 gives 50; one bargain at ratio 0.9 removes 50 − 45 = 5, leaving 45.
		/// </summary>
		public long GetBuyPrice(ItemData itemData)
		{
			float itemPrice = Mathf.Floor((float)itemData.price*Game.instance.data.Constants.sellerBaseRatio);

			for (int i = 0; i < BargainCount; ++i)
			{
				var priceRatio = itemPrice - Utils.RealRound((float)itemPrice*Game.instance.data.Constants.sellerBargainRatio);
				itemPrice -= Mathf.Max(1, priceRatio);
			}

			return (long)itemPrice;
		}

		private long GetEnergyCost(float levelRatio, bool invertedProf)
		{
			var itemData = Game.instance.data.FindItem(RequestedUid);
			return GetEnergyCost(itemData, levelRatio, invertedProf);
		}

		/// <summary>
		/// Returns 0 when the item or customer data is missing. Proficiency "B", "C" or empty
		/// scales the level-based price, dividing when invertedProf is set. Any other proficiency
		/// leaves it as is.
		/// </summary>
		private long GetEnergyCost(ItemData itemData, float levelRatio, bool invertedProf)
		{
			var customerData = Game.instance.data.FindCustomer(Uid);
			var customer = Customer;

			if(itemData != null && customerData != null)
			{
				float price = (float)(itemData.level * levelRatio);
				var proficiency = customer.GetProficiencyForType(itemData.type);

				if(proficiency == "B")
				{
					if(invertedProf)
						price /= Game.instance.data.Constants.energyProfBMult;
					else
						price *= Game.instance.data.Constants.energyProfBMult;
				}
				else if(proficiency == "C")
				{
					if(invertedProf)
						price /= Game.instance.data.Constants.energyProfCMult;
					else
						price *= Game.instance.data.Constants.energyProfCMult;
				}
				else if(string.IsNullOrEmpty(proficiency))
				{
					if(invertedProf)
						price /= Game.instance.data.Constants.energyProfDMult;
					else
						price *= Game.instance.data.Constants.energyProfDMult;
				}

				float multiplier = 1.0f;

				// A stat of 5 is neutral: intelligence 10 adds the full intelligence multiplier
				// and 0 subtracts it; patience works the same way.
				multiplier += Game.instance.data.Constants.energyIntelligenceMultiplier * ((Convert.ToSingle(customerData.intelligence) - 5.0f) / 5.0f);
				multiplier += Game.instance.data.Constants.energyPatienceMultiplier * ((Convert.ToSingle(customerData.patience) - 5.0f) / 5.0f);

				price *= multiplier;

				// Rounded and clamped so a known item and customer always cost at least 1.
				return Convert.ToInt64(Mathf.Max(1,Convert.ToSingle(Utils.RealRound(price))));
			}
			return 0;
		}

		/// <summary>
		/// Gives the rack bonus for the requested item's type, 1 when RackBonuses is empty, and 0
		/// when the requested item is unknown.
		/// </summary>
		public long SellEnergyCost
		{
			get
			{
				var itemData = Game.instance.data.FindItem(RequestedUid);
				if(itemData != null)
					return GetRackBonus(itemData.type);
				return 0;
			}
		}

		/// <summary>
		/// Surcharge is added and discount subtracted, each only when flagged and positive; both
		/// can apply, so the result may be zero or negative.
		/// </summary>
		public long RefuseEnergyCost
		{
			get
			{
				long price = 0;

				if(HasBeenSurcharged && Surcharge > 0)
				{
					price += Surcharge;
				}

				if(HasBeenDiscounted && Discount > 0)
				{
					price -= Discount;
				}

				return price;
			}
		}

		public long BuyEnergyCost
		{
			get
			{
				return SellEnergyCost;
			}
		}

		public long SurchargeEnergyCost
		{
			get
			{
				return GetEnergyCost(Game.instance.data.Constants.energySurchargeLevelRatio, false);
			}
		}

		/// <summary>
		/// Discount and bargain use the inverted proficiency path, dividing by the proficiency
		/// multiplier where surcharge multiplies.
		/// </summary>
		public long DiscountEnergyCost
		{
			get
			{
				return GetEnergyCost(Game.instance.data.Constants.energyDiscountLevelRatio, true);
			}
		}

		public long GetSuggestEnergyCost(ItemData suggestedItem)
		{
			long energy = 0;

			if(suggestedItem != null)
			{
				// Each count change raises the cost by one more base unit; e.g. base 5 with
				// CountChange 1 gives 10.
				energy = GetEnergyCost(suggestedItem, Game.instance.data.Constants.energySuggestLevelRatio, false) * (CountChange+1);

				// if item suggested matches customer type then energy divided by 2
				var requestItem = Game.instance.data.FindItem(RequestedUid);
				// Same type as the requested item halves with floor, e.g. 5 becomes 2; a null item
				// falls through to the minimum of 1.
				if(suggestedItem.type == requestItem.type)
				{
					energy = (long)Mathf.Floor((float)energy / 2f);
				}
			}
			return Convert.ToInt64(Mathf.Max(1f, energy));
		}

		public long BargainEnergyCost
		{
			get
			{
				return GetEnergyCost(Game.instance.data.Constants.energyBargainLevelRatio, true);
			}
		}

		public long ComplimentEnergyGain 
		{
			get
			{
				long maxEnergy = Convert.ToInt64(Game.instance.user.Modifier.value["energy_capacity"]);
				// Percent math is kept in integers by scaling ×100 on both sides; e.g. capacity
				// 100, energy 40, ratio 0.25 gives 6000 × 25 / 10000 = 15, never less than 2.
				long deltaEnergy = (maxEnergy - Game.instance.user.Energy)*100;
				long complimentEffectPercent = Convert.ToInt64(Game.instance.data.Constants.energyComplimentRefillRatio*100);

				long result = (deltaEnergy*complimentEffectPercent)/10000;
		
				return Math.Max(2, result);
			}
		}

		public void TransactionSucceed()
		{
			Utils.Fire(onTransactionSucceed);
		}

		private long GetRackBonus(string itemType)
		{
			if(!string.IsNullOrEmpty(RackBonuses))
			{
				// The pattern needs a comma before the type; e.g. ",sword:3,axe:2" with type axe
				// captures "2".
				var regex = new System.Text.RegularExpressions.Regex(string.Format(",{0}:([0-9]+)", itemType));
				var match = regex.Match(RackBonuses);

				if(match != null && match.Groups.Count == 2)
				{
					return Convert.ToInt64(match.Groups[1].Value);
				}
			}

			return 1;
		}
	}
}
