/*
 * Unlocks one slot of the kind named in the message, matching the kind against the User constants
 * for craft, employee, quest and trade slots. An unknown kind unlocks nothing but is still logged.
 */
using UnityEngine;

namespace Bellanor
{
	[Bellanor.NetworkEventMetaData()]
	public class UnlockNextSlotEvent : NetworkEvent
	{
		[Bellanor.NetworkEventAttributeAlias("index")]
		public long slotIndex;

		[Bellanor.NetworkEventAttributeAlias("kind")]
		public string slotKind;

		public UnlockNextSlotEvent()
		{
		}
		public override NetworkEventExecuteResult Execute()
		{
			if (slotKind == User.UNLOCK_SLOT_CRAFT)
			{
				Game.instance.user.FindSlotByIndex(slotIndex).Locked.Set(false);
			}
			else if (slotKind == User.UNLOCK_SLOT_EMPLOYEE)
			{
				Game.instance.user.FindEmployeeByIndex(slotIndex).Locked.Set(false);
			}
			else if (slotKind == User.UNLOCK_SLOT_QUEST)
			{
				Game.instance.user.FindQuestByIndex(slotIndex).Locked.Set(false);
			}
			else if (slotKind == User.UNLOCK_SLOT_TRADE)
			{
				Game.instance.user.findTradeByIndex(slotIndex).Locked.Set(false);
			}
			
			// The index is padded to two digits, so kind K with index 3 logs SlotUnlock:K:03.
			Analytics.LogEvent(string.Format("SlotUnlock:{0}:{1}", slotKind, slotIndex.ToString("00")));

			return base.Execute();
		}
	}
}
