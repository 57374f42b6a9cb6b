/*
 * Starts a crafting job in the slot at index from a server message; unlike SlotCraftEvent, it
 * always looks the slot up by index and has no module case.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class SlotCraftQualityEvent : NetworkEvent
	{
		public SlotCraftQualityEvent()
		{
		}

		[Bellanor.NetworkEventAttributeAlias("index")]
		public long index;

		[Bellanor.NetworkEventAttributeAlias("type")]
		public string type;

		[Bellanor.NetworkEventAttributeAlias("uid")]
		public string uid;

		/// <summary>
		/// The field is spelled bgin but carries the begin alias, and it is what BeginCrafting
		/// receives as the start value.
		/// </summary>
		[Bellanor.NetworkEventAttributeAlias("begin")]
		public long bgin;

		[Bellanor.NetworkEventAttributeAlias("end")]
		public long end;

		[Bellanor.NetworkEventAttributeAlias("secondsCompletedIn")]
		public long secondsCompletedIn;

		[Bellanor.NetworkEventAttributeAlias("craftQuality")]
		public long craftQuality;

		public override NetworkEventExecuteResult Execute()
		{
			Slot slot = Game.instance.user.FindSlotByIndex(this.index);
			slot.BeginCrafting(this.type, this.uid, this.bgin, this.end, this.secondsCompletedIn);
			return base.Execute();
		}
	}
}
