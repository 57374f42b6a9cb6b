/*
 * Inserts or updates an inventory item from the message. An unknown uid creates a new item, fills
 * it from the data and appends it to the inventory; a known uid is updated in place.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class InventoryChangeEvent : NetworkEvent
	{
		public InventoryChangeEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("uid")]
		public string uid;
		
		public override NetworkEventExecuteResult Execute ()
		{
			InventoryItem i = Game.instance.user.FindInventoryItemByUid(uid);
			if(i == null)
			{
				i = new InventoryItem();
				i.UpdateFrom(data);
				Game.instance.user.Inventory.Add(i);
			}
			else
			{
				i.UpdateFrom(data);
			}
			return base.Execute();
		}
	}
}
