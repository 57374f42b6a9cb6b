/*
 * Refreshes one slot from the raw message data: a non-negative index picks a crafting slot, and
 * any negative index, such as -1, picks the module-upgrade slot.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class SlotUpdateEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("index")]
		public long index;

		public SlotUpdateEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			if(index >= 0) {
				Game.instance.user.FindSlotByIndex(this.index).UpdateFrom(this.data);
			} else {
				Game.instance.user.ModuleUpgrade.UpdateFrom(this.data);
			}
			return base.Execute();
		}
	}
}
