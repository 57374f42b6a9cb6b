/*
 * Starts a fusion job in the slot at index. Crafting begins with no uid, and then the slot's
 * fusion item list is refreshed from the fItems list.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class SlotFusionEvent : NetworkEvent
	{
		public SlotFusionEvent()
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

		[Bellanor.NetworkEventAttributeAlias("fItems")]
		public List<object> FusionItems;

		public override NetworkEventExecuteResult Execute()
		{
			Slot slot = Game.instance.user.FindSlotByIndex(this.index);
			// A null uid goes to BeginCrafting; the inputs come from FusionItems, which are
			// applied only after crafting has started.
			slot.BeginCrafting(this.type,null,this.begin,this.end,this.secondsCompletedIn);
			slot.FusionItems.UpdateFrom(FusionItems);
			return base.Execute();
		}
	}
}
