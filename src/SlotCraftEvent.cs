/*
 * Starts a crafting job from a server message. Type "module" targets the user's module-upgrade
 * slot, and any other type targets the slot found by index.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class SlotCraftEvent : NetworkEvent
	{
		public SlotCraftEvent()
		{
		}

		[Bellanor.NetworkEventAttributeAlias("index")]
		public long index;

		[Bellanor.NetworkEventAttributeAlias("type")]
		public string type;

		[Bellanor.NetworkEventAttributeAlias("uid")]
		public string uid;

		[Bellanor.NetworkEventAttributeAlias("begin")]
		public long begin;

		[Bellanor.NetworkEventAttributeAlias("end")]
		public long end;

		[Bellanor.NetworkEventAttributeAlias("secondsCompletedIn")]
		public long secondsCompletedIn;

		public override NetworkEventExecuteResult Execute()
		{
			Slot slot = type != "module" ? Game.instance.user.FindSlotByIndex(this.index) : Game.instance.user.ModuleUpgrade;
			slot.BeginCrafting(this.type, this.uid, this.begin, this.end, this.secondsCompletedIn);
			// For item crafts, the matching inventory item, if found, also records begin as its
			// last craft time; other types leave the inventory alone.
			if (this.type == "item")
			{
				InventoryItem item = Game.instance.user.FindInventoryItemByUid(this.uid);
				if(item != null)
				{
					item.LastCraft.value = this.begin;	
				}
			}
			return base.Execute();
		}
	}
}
