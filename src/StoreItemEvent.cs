/*
 * Stores an item in the user's inventory. The predicted count drops by one, then the item with the
 * message's uid is updated in place, or created and added when none exists.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class StoreItemEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("inventoryItem")]
		public Dictionary<string, object> inventoryItemData;

		public StoreItemEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.PredictedCount.Set(Game.instance.user.PredictedCount-1);
			var invItem = Game.instance.user.FindInventoryItemByUid(inventoryItemData["uid"] as string);
			if (invItem == null)
			{
				invItem = new InventoryItem();
				invItem.UpdateFrom(inventoryItemData);
				Game.instance.user.Inventory.Add(invItem);
			}
			else
			{
				invItem.UpdateFrom(inventoryItemData);
			}
			
			return base.Execute();
		}
	}
}
