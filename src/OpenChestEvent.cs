/*
 * Adds the content of an opened chest to the inventory. When r is false, c items at quality q are
 * added to the item with uid u, which is created first if missing. When r is true, the item is
 * only marked craftable, or created as craftable if missing.
 */
using UnityEngine;
using Bellanor;
using System.Collections.Generic;
using BellaNor.Shared.Common.Utils;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class OpenChestEvent : NetworkEvent
	{
		public OpenChestEvent ()
		{
		}

		[NetworkEventAttributeAlias("content")]
		public Dictionary<string, object> content;

		public override NetworkEventExecuteResult Execute ()
		{
			// item content: {q: 0, u: "ai_blacksnipercrossbow_dagger", c: 2, r: false}
			string uid = (content["u"] as string);
			long count = (long)content["c"];
			long q = (long)content["q"];
			bool canCraft = (bool)content["r"];

			if(!canCraft)
			{
				InventoryItem i = Game.instance.user.FindInventoryItemByUid(uid);

				if(i == null)
				{
					i = InitInventoryItem(uid, false);
					Game.instance.user.Inventory.Add(i);
				}

				// Example: c 2 and q 0 add two items at quality 0.
				i.AddQuantityForQuality(count, q);
			}
			else
			{
				InventoryItem i = Game.instance.user.FindInventoryItemByUid(uid);
				
				if(i == null)
				{
					Game.instance.user.Inventory.Add(InitInventoryItem(uid, true));
				}
				else
				{
					i.CanCraft.value = true;
				}

			}
			return base.Execute ();
		}


		/// <summary>
		/// Builds an empty item: UpdateFrom with an empty dictionary runs first, then the price
		/// from the item data, the uid, the craftable flag and an empty modified resources
		/// dictionary are set.
		/// </summary>
		private InventoryItem InitInventoryItem(string uid, bool canCraft)
		{
			InventoryItem i = new InventoryItem();
			i.UpdateFrom(new Dictionary<string, object>());
			
			ItemData itemData = Game.instance.data.FindItem(uid);
			i.Price.Set(itemData.price);
			i.Uid = uid;
			i.CanCraft.Set(canCraft);
		    i.ModifiedResources.value = new Dictionary<string, object>();

			return i;
		}
	}
}
