/*
 * Ends crafting on the slot named by the message's slot index and returns Stop. The uid and
 * quality values are parsed into fields, but Execute reads only the slot index.
 */
using Bellanor;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class RefineItemResultEvent : SequentialNetworkEvent
	{
		public RefineItemResultEvent ()
		{
		}
		
		[NetworkEventAttributeAlias("slot")]
		public long slotIndex;
		
		[NetworkEventAttributeAlias("uid")]
		public string itemUid;
		
		[NetworkEventAttributeAlias("quality")]
		public long iemQuality;

		public override NetworkEventExecuteResult Execute ()
		{
			Slot s = Game.instance.user.FindSlotByIndex(slotIndex);
			s.EndCrafting();

			return NetworkEventExecuteResult.Stop;
		}
	}
}
